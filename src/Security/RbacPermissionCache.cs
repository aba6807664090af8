using dRBACs.Client.Configuration;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace dRBACs.Client.Security;

/// <summary>
/// Cache in-memory per singolo CF, parallela a <see cref="RbacRoleCache"/>.
/// Uso lato consumer della <c>RemotePermissionsClaimsTransformation</c>: il
/// lookup a dRBAC non deve avvenire per ogni request, e in caso di fallimento
/// applica un backoff per non interrogare dRBAC in loop.
/// </summary>
public class RbacPermissionCache : IRbacPermissionCache
{
    private readonly IMemoryCache _cache;
    private readonly RbacOptions _options;

    public RbacPermissionCache(IMemoryCache cache, IOptions<RbacOptions> options)
    {
        _cache = cache;
        _options = options.Value;
    }

    /// <summary>
    /// A null stored value counts as a miss, so only a real list stops the remote lookup.
    /// </summary>
    public bool TryGetPermissions(string fiscalCode, out IReadOnlyList<string>? permissions)
        => _cache.TryGetValue(PermissionsKey(fiscalCode), out permissions) && permissions is not null;

    public void SetPermissions(string fiscalCode, IReadOnlyList<string> permissions)
    {
        // A zero or negative TTL disables caching: nothing is stored and every lookup misses.
        if (_options.CacheTtlMinutes <= 0)
        {
            return;
        }
        _cache.Set(PermissionsKey(fiscalCode), permissions, TimeSpan.FromMinutes(_options.CacheTtlMinutes));
    }

    public bool IsInBackoff(string fiscalCode)
        => _cache.TryGetValue(BackoffKey(fiscalCode), out _);

    public void RecordFailure(string fiscalCode)
    {
        // A zero or negative value disables backoff, so a failed code is retried on the next
        // lookup.
        if (_options.FailureRetrySeconds <= 0)
        {
            return;
        }
        _cache.Set(BackoffKey(fiscalCode), true, TimeSpan.FromSeconds(_options.FailureRetrySeconds));
    }

    public void Invalidate(string fiscalCode)
    {
        _cache.Remove(PermissionsKey(fiscalCode));
        _cache.Remove(BackoffKey(fiscalCode));
    }

    private static string Normalize(string fiscalCode) => fiscalCode.Trim().ToUpperInvariant();
    private static string PermissionsKey(string fiscalCode) => $"rbac_perms_{Normalize(fiscalCode)}";
    /// <summary>
    /// Since the code is upper-cased, a permissions key built from a code starting with "BACKOFF_"
    /// can never equal this lowercase-prefixed key.
    /// </summary>
    private static string BackoffKey(string fiscalCode) => $"rbac_perms_backoff_{Normalize(fiscalCode)}";
}
