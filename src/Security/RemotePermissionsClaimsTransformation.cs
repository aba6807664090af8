/*
 * Adds remote permission claims to authenticated principals that carry a fiscal code, skipping
 * repeat runs within the same request. GetPermissionsAsync serves the list from
 * IRbacPermissionCache when present and skips the remote call while the code is in backoff.
 * Otherwise it calls IRbacClient with the request's bearer token and either records a failure or
 * caches the result. TransformCoreAsync copies the list onto a cloned principal. On failure or an
 * empty list, the original principal is returned unchanged.
 */
using dRBACs.Client.Configuration;
using dRBACs.Client.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Claims;

namespace dRBACs.Client.Security;

/// <summary>
/// Claims transformation che ottiene da dRBAC (con cache per CF) le permission
/// effettive dell'utente e le materializza come
/// Claim(type=<see cref="PermissionClaims.ClaimType"/>, value=&lt;code&gt;) su
/// una copia del principal corrente, senza persisterle in cookie/session.
/// </summary>
public class RemotePermissionsClaimsTransformation : IClaimsTransformation
{
    /// <summary>
    /// A private object instance is used as the HttpContext.Items key, so it cannot collide with
    /// any string key stored by other code.
    /// </summary>
    private static readonly object InProgressKey = new object();

    private readonly IRbacClient _rbacClient;
    private readonly IRbacPermissionCache _cache;
    private readonly RbacOptions _options;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<RemotePermissionsClaimsTransformation> _logger;

    public RemotePermissionsClaimsTransformation(
        IRbacClient rbacClient,
        IRbacPermissionCache cache,
        IOptions<RbacOptions> options,
        IHttpContextAccessor httpContextAccessor,
        ILogger<RemotePermissionsClaimsTransformation> logger)
    {
        _rbacClient = rbacClient;
        _cache = cache;
        _options = options.Value;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    public async Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
    {
        if (principal.Identity is not ClaimsIdentity { IsAuthenticated: true })
        {
            return principal;
        }

        var cf = FiscalCodeClaims.Resolve(principal);
        if (string.IsNullOrWhiteSpace(cf))
        {
            return principal;
        }

        // Anti-reentrancy per request: alcuni auth flow (bearer + cookie) chiamano
        // ASP.NET ClaimsTransformation più di una volta nella stessa request.
        var items = _httpContextAccessor.HttpContext?.Items;
        // When no HttpContext exists, the guard is skipped and every call goes on to the lookup.
        if (items is not null && items.ContainsKey(InProgressKey))
        {
            return principal;
        }

        if (items is not null)
        {
            items[InProgressKey] = true;
        }

        try
        {
            return await TransformCoreAsync(principal, cf).ConfigureAwait(false);
        }
        finally
        {
            // Removed in finally so the flag never outlives this call, even when the lookup
            // throws.
            items?.Remove(InProgressKey);
        }
    }

    private async Task<ClaimsPrincipal> TransformCoreAsync(ClaimsPrincipal principal, string cf)
    {
        var permissions = await GetPermissionsAsync(cf).ConfigureAwait(false);
        if (permissions is null || permissions.Count == 0)
        {
            return principal;
        }

        // Every identity is cloned so the incoming principal is never mutated; only the clone's
        // primary identity receives the new claims.
        var clone = new ClaimsPrincipal(principal.Identities.Select(i => i.Clone()));
        if (clone.Identity is not ClaimsIdentity identity)
        {
            return principal;
        }

        foreach (var permission in permissions)
        {
            // The claim type is compared ignoring case but the value exactly, so an existing claim
            // differing only in case counts as different and both stay on the identity.
            var alreadyPresent = identity.Claims.Any(c =>
                string.Equals(c.Type, PermissionClaims.ClaimType, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(c.Value, permission, StringComparison.Ordinal));

            if (!alreadyPresent)
            {
                identity.AddClaim(new Claim(PermissionClaims.ClaimType, permission));
            }
        }

        return clone;
    }

    private async Task<IReadOnlyList<string>?> GetPermissionsAsync(string cf)
    {
        // A cached empty list counts as a hit, so a user with no permissions is not looked up
        // again until the entry's TTL expires.
        if (_cache.TryGetPermissions(cf, out var cached) && cached is not null)
        {
            return cached;
        }

        // While a recent failure is inside its FailureRetrySeconds window, no remote call is made
        // and the principal stays without remote permissions.
        if (_cache.IsInBackoff(cf))
        {
            return null;
        }

        // Propaghiamo l'access_token bearer della request corrente.
        var accessToken = await TryGetAccessTokenAsync().ConfigureAwait(false);
        var ct = _httpContextAccessor.HttpContext?.RequestAborted ?? CancellationToken.None;
        var result = await _rbacClient.GetUserPermissionsAsync(cf, accessToken, ct).ConfigureAwait(false);

        // The code is marked for backoff before logging, so requests within the retry window
        // return early at the backoff check.
        if (!result.IsSuccess || result.Value is null)
        {
            _cache.RecordFailure(cf);
            _logger.LogError(
                "Risoluzione permission RBAC non riuscita per {FiscalCode}: {Error}. L'utente prosegue senza le permission remote; nuovo tentativo fra {RetrySeconds}s.",
                cf, result.Error, _options.FailureRetrySeconds);
            return null;
        }

        // Array vuoto dalla fonte: cache positiva anche su lista vuota
        var permissions = result.Value.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        _cache.SetPermissions(cf, permissions);
        return permissions;
    }

    private async Task<string?> TryGetAccessTokenAsync()
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext is null)
        {
            return null;
        }

        try
        {
            // Any exception here is logged and swallowed, so the remote call goes out without a
            // bearer token instead of failing the transformation.
            return await httpContext.GetTokenAsync("access_token").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Recupero dell'access_token non riuscito.");
            return null;
        }
    }
}
