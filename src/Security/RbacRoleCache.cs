using dRBACs.Client.Configuration;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace dRBACs.Client.Security;

/// <summary>
/// Cache in-memory per singolo CF, chiavata su codice fiscale normalizzato,
/// per ridurre la dipendenza sincrona da dRBAC sull'hot path.
/// </summary>
public class RbacRoleCache : IRbacRoleCache
{
    private readonly IMemoryCache _cache;
    private readonly RbacOptions _options;

    public RbacRoleCache(IMemoryCache cache, IOptions<RbacOptions> options)
    {
        _cache = cache;
        _options = options.Value;
    }

    /// <summary>Ritorna <c>true</c> se il CF ha una voce viva in cache (anche se vuota).</summary>
    public bool TryGetRoles(string fiscalCode, out IReadOnlyList<string>? roles)
        => _cache.TryGetValue(RolesKey(fiscalCode), out roles) && roles is not null;

    /// <summary>
    /// With CacheTtlMinutes at 0 or below nothing is stored, so TryGetRoles always misses and every
    /// call needs a fresh lookup.
    /// </summary>
    public void SetRoles(string fiscalCode, IReadOnlyList<string> roles)
    {
        if (_options.CacheTtlMinutes <= 0)
        {
            return;
        }
        _cache.Set(RolesKey(fiscalCode), roles, TimeSpan.FromMinutes(_options.CacheTtlMinutes));
    }

    /// <summary>
    /// Non consente retry immediati su failure consecutive: marca il CF come
    /// "in backoff" per N secondi (config <c>RbacOptions.FailureRetrySeconds</c>)
    /// per evitare loop hammer su dRBAC down. Impostare a zero per disabilitare.
    /// </summary>
    public bool IsInBackoff(string fiscalCode)
        => _cache.TryGetValue(BackoffKey(fiscalCode), out _);

    public void RecordFailure(string fiscalCode)
    {
        if (_options.FailureRetrySeconds <= 0)
        {
            return;
        }
        // Expiry counts from the latest failure. Each recorded failure overwrites the entry and
        // restarts the window.
        _cache.Set(BackoffKey(fiscalCode), true, TimeSpan.FromSeconds(_options.FailureRetrySeconds));
    }

    /// <summary>
    /// Invalida la voce di cache per un CF (cache e backoff). Chiamare dopo
    /// una mutazione riuscita dei ruoli di quel CF, così la prossima lettura
    /// ritorna i ruoli aggiornati invece di quelli stantii.
    /// </summary>
    public void Invalidate(string fiscalCode)
    {
        _cache.Remove(RolesKey(fiscalCode));
        _cache.Remove(BackoffKey(fiscalCode));
    }

    /// <summary>
    /// Same trim and upper-casing as FiscalCodeClaims.Resolve, so keys match whatever casing or
    /// spacing the caller passes. A null code throws here.
    /// </summary>
    private static string Normalize(string fiscalCode) => fiscalCode.Trim().ToUpperInvariant();
    private static string RolesKey(string fiscalCode) => $"rbac_roles_{Normalize(fiscalCode)}";
    /// <summary>
    /// Prefixes differ from RbacPermissionCache, so role and permission backoff stay independent
    /// even when both share one IMemoryCache.
    /// </summary>
    private static string BackoffKey(string fiscalCode) => $"rbac_backoff_{Normalize(fiscalCode)}";
}
