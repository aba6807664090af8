/*
 * Reads the current request's user through IHttpContextAccessor on every property access, with
 * nothing cached; each lookup tries the .NET claim type first, then the short OIDC name.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace dRBACs.Client.Security;

/// <summary>
/// Espone identificativo, nome, codice fiscale, email e tipo dell'utente autenticato,
/// oltre all'appartenenza ai ruoli Vigilante e Administrator.
/// </summary>
public class UserContext : IUserContext
{
    private readonly IHttpContextAccessor _http;

    public UserContext(IHttpContextAccessor http)
    {
        _http = http;
    }

    /// <summary>
    /// Outside a request this is null, so the string properties yield null, except TipoUtente,
    /// which yields "Interno", and the role flags yield false.
    /// </summary>
    protected virtual ClaimsPrincipal? Principal => _http.HttpContext?.User;

    public string? UserId =>
        Principal?.FindFirst(ClaimTypes.NameIdentifier)?.Value
        ?? Principal?.FindFirst("sub")?.Value;     // fallback OIDC

    public string? Nome =>
        Principal?.FindFirst(ClaimTypes.Name)?.Value
        ?? Principal?.FindFirst("name")?.Value;

    public string? CodiceFiscale => FiscalCodeClaims.Resolve(Principal);

    public string? Email =>
        Principal?.FindFirst(ClaimTypes.Email)?.Value
        ?? Principal?.FindFirst("email")?.Value;

    public string? TipoUtente
    {
        get
        {
            var tipoUtente = Principal?.FindFirst("tipoUtente")?.Value;
            return string.IsNullOrWhiteSpace(tipoUtente) ? "Interno" : tipoUtente;
        }
    }

    /// <summary>
    /// The claim scan finds the role under any of the three role types even when the identity's
    /// RoleClaimType is another one; the value match is case-sensitive.
    /// </summary>
    public bool IsKeeper => Principal?.IsInRole("Vigilante") == true ||
        Principal?.Claims.Any(c => (c.Type == "role" || c.Type == "roles" || c.Type == ClaimTypes.Role) && c.Value == "Vigilante") == true;

    public bool IsAdmin => Principal?.IsInRole("Administrator") == true ||
        Principal?.Claims.Any(c => (c.Type == "role" || c.Type == "roles" || c.Type == ClaimTypes.Role) && c.Value == "Administrator") == true;
}
