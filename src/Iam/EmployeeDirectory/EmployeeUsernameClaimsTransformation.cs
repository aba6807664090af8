/*
 * Adds a username claim to an authenticated principal by looking up the user's fiscal code in the
 * employee directory. TransformAsync runs a chain of cheap checks and sets a per-request marker.
 * TransformCoreAsync then reads the stored access token, asks the resolver for the employee and
 * returns a cloned principal with the claim added. On any miss the principal comes back unchanged.
 */
using System.Security.Claims;
using dRBACs.Client.Security;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace dRBACs.Client.Iam.EmployeeDirectory;

/// <summary>
/// Arricchisce l'identità autenticata con il claim dello username, ricavato
/// dall'anagrafica dipendenti a partire dal codice fiscale dell'utente.
/// </summary>
/// <remarks>
/// La chiamata all'esterno parte solo se la funzione è abilitata, il principal è
/// autenticato, non ha già lo username e ha un codice fiscale. Un marcatore negli
/// item della richiesta impedisce le ricorsioni. Un esito negativo non è memorizzato.
/// </remarks>
public class EmployeeUsernameClaimsTransformation : IClaimsTransformation
{
    // Scope della singola richiesta: impedisce ogni ricorsione.
    private static readonly object InProgressKey = new();

    private readonly IEmployeeDirectoryResolver _resolver;
    private readonly EmployeeDirectoryOptions _options;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<EmployeeUsernameClaimsTransformation> _logger;

    public EmployeeUsernameClaimsTransformation(
        IEmployeeDirectoryResolver resolver,
        IOptions<IamAuthenticationOptions> options,
        IHttpContextAccessor httpContextAccessor,
        ILogger<EmployeeUsernameClaimsTransformation> logger)
    {
        _resolver = resolver;
        _options = options.Value.EmployeeDirectory;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    public async Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
    {
        if (!_options.Enabled)
        {
            return principal;
        }

        if (principal.Identity is not ClaimsIdentity { IsAuthenticated: true } identity)
        {
            return principal;
        }

        // An existing non-blank claim of this type ends the work, so running the transformation
        // again on an already enriched principal makes no second lookup.
        if (!string.IsNullOrWhiteSpace(identity.FindFirst(_options.UsernameClaimType)?.Value))
        {
            return principal;
        }

        var fiscalCode = FiscalCodeClaims.Resolve(principal);
        if (string.IsNullOrWhiteSpace(fiscalCode))
        {
            return principal;
        }

        var items = _httpContextAccessor.HttpContext?.Items;
        // Reading the access token below authenticates again, and ASP.NET Core applies claims
        // transformations on each authentication. Without this marker, that call would re-enter
        // here.
        if (items?.ContainsKey(InProgressKey) == true)
        {
            return principal;
        }

        // With no HttpContext there are no items, so the lookup runs without the marker.
        if (items is not null)
        {
            items[InProgressKey] = true;
        }

        try
        {
            return await TransformCoreAsync(principal, fiscalCode).ConfigureAwait(false);
        }
        finally
        {
            // The marker is removed in finally so that a later authentication in the same request
            // can run the lookup again, whether this one completed or failed.
            items?.Remove(InProgressKey);
        }
    }

    private async Task<ClaimsPrincipal> TransformCoreAsync(ClaimsPrincipal principal, string cf)
    {
        var httpContext = _httpContextAccessor.HttpContext;
        var ct = httpContext?.RequestAborted ?? CancellationToken.None;
        var accessToken = await TryGetAccessTokenAsync(httpContext).ConfigureAwait(false);

        var employee = await _resolver.ResolveAsync(cf, accessToken, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(employee?.Username))
        {
            return principal;
        }

        // The identities are cloned so the incoming principal is not modified. The claim is added
        // only to the primary identity of the clone.
        var cloned = new ClaimsPrincipal(principal.Identities.Select(i => i.Clone()));
        if (cloned.Identity is not ClaimsIdentity identity)
        {
            return principal;
        }

        identity.AddClaim(new Claim(_options.UsernameClaimType, employee.Username.Trim()));
        return cloned;
    }

    private async Task<string?> TryGetAccessTokenAsync(HttpContext? httpContext)
    {
        if (httpContext is null)
        {
            return null;
        }

        try
        {
            // Reads the token saved at sign-in through the default authentication scheme. The
            // result is null when no token was saved.
            return await httpContext.GetTokenAsync("access_token").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failure is logged, and the lookup goes on without a token.
            _logger.LogWarning(ex, "Recupero dell'access_token non riuscito.");
            return null;
        }
    }
}
