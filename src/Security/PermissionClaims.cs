using System.Security.Claims;

namespace dRBACs.Client.Security;

/// <summary>
/// Helper per leggere le <c>permission</c> emesse dalla claims transformation
/// remota. Ogni permission è emessa come <c>Claim(type="permission",
/// value="&lt;code&gt;")</c> dal <c>RemotePermissionsClaimsTransformation</c>.
/// </summary>
public static class PermissionClaims
{
    /// <summary>
    /// Tipo di claim emesso dalla transformation remota, distinto da
    /// <c>role</c> emesso da <c>RemoteRolesClaimsTransformation</c>.
    /// </summary>
    public const string ClaimType = "permission";

    /// <summary>
    /// Tutti i <c>permission</c> del principal corrente; i valori vuoti
    /// vengono esclusi.
    /// </summary>
    public static IReadOnlyList<string> Read(ClaimsPrincipal? principal)
    {
        if (principal is null)
        {
            // A fresh empty list, never null, so callers can iterate without checks.
            return new List<string>();
        }

        return principal.FindAll(ClaimType)
            .Select(c => c.Value)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .ToList();
    }

    /// <summary>
    /// Vero se il principal ha il permission richiesto. Matching
    /// case-insensitive sul valore del claim.
    /// </summary>
    public static bool Has(ClaimsPrincipal? principal, string permission)
    {
        if (principal is null || string.IsNullOrWhiteSpace(permission))
        {
            return false;
        }

        // Only the argument is trimmed. Claim values are compared as stored, so a claim with
        // surrounding spaces never matches.
        var wanted = permission.Trim();
        return principal.FindAll(ClaimType)
            .Any(c => string.Equals(c.Value, wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Suffissi dei codici <c>&lt;domain&gt;:…</c> posseduti.
    /// </summary>
    public static IReadOnlyList<string> ValuesOf(ClaimsPrincipal? principal, string domain)
    {
        if (principal is null || string.IsNullOrWhiteSpace(domain))
        {
            return new List<string>();
        }

        // The colon is part of the prefix. For domain "doc", "doc:read" yields "read", "docs:read"
        // is skipped, and a bare "doc:" is dropped by the length check.
        var prefix = domain.Trim() + ":";
        return principal.FindAll(ClaimType)
            .Select(c => c.Value)
            .Where(v => v.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(v => v[prefix.Length..])
            .Where(s => s.Length > 0)
            .ToList();
    }
}
