using System.Security.Claims;

namespace dRBACs.Client.Security;

/// <summary>
/// Individua i claim di ruolo di una identità, indipendentemente dalla forma in cui il provider
/// li espone (tipo lungo di .NET, variante breve, tipo dichiarato dall'identità).
/// </summary>
public static class RoleClaimTypes
{
    /// <summary>
    /// Nomi di ruolo riconosciuti come well-known, oltre al <c>RoleClaimType</c> dichiarato dall'identità.
    /// </summary>
    public static readonly string[] WellKnown =
    {
        ClaimTypes.Role,
        "role",
        "roles",
    };

    /// <summary>
    /// <c>True</c> se il tipo va considerato un ruolo: perché è dichiarato come tale
    /// sull'identità, o perché è uno dei nomi well-known.
    /// </summary>
    public static bool IsRoleClaim(ClaimsIdentity identity, string claimType)
        => string.Equals(claimType, identity.RoleClaimType, StringComparison.OrdinalIgnoreCase)
           || WellKnown.Contains(claimType, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Tipi sui quali un ruolo RBAC dev'essere rappresentato: il tipo primario dell'identità
    /// e ogni variante well-known, senza duplicati.
    /// </summary>
    public static IEnumerable<string> EmissionTypesFor(ClaimsIdentity identity)
        => new[] { identity.RoleClaimType }
            .Concat(WellKnown)
            .Distinct(StringComparer.OrdinalIgnoreCase);
}
