/*
 * Returns the first non-blank claim value found by walking OrderedTypes in order, trimmed and
 * upper-cased. Returns null for a null principal or when none of the listed claim types holds a
 * value.
 */
using System.Security.Claims;

namespace dRBACs.Client.Security;

public static class FiscalCodeClaims
{
    public static readonly string[] OrderedTypes =
    {
        ClaimTypes.SerialNumber,
        "codice_fiscale",
        "cf",
        "fiscal_number",
        "taxId"
    };

    public static string? Resolve(ClaimsPrincipal? principal)
    {
        if (principal is null)
        {
            return null;
        }

        foreach (var type in OrderedTypes)
        {
            var value = principal.FindFirst(type)?.Value;
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim().ToUpperInvariant();
            }
        }

        return null;
    }
}
