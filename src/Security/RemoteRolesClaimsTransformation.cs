using System.Security.Claims;
using dRBACs.Client.Configuration;
using dRBACs.Client.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace dRBACs.Client.Security;

/// <summary>
/// Hook di <c>IClaimsTransformation</c>: a ogni risoluzione dell'identità interroga il servizio RBAC
/// con il codice fiscale dell'utente e aggiunge i ruoli restituiti come claim di ruolo. È il meccanismo
/// che rende <c>[Authorize(Roles = "...")]</c> e <c>User.IsInRole(...)</c> interrogabili sui ruoli
/// del servizio RBAC.
///
/// Le risposte positive vengono messe in cache; i fallimenti del servizio non sono mai cachati e
/// innescano il backoff configurato.
/// </summary>
public class RemoteRolesClaimsTransformation : IClaimsTransformation
{
    /// <summary>
    /// Sentinella in <see cref="HttpContext.Items"/> che segna una trasformazione in corso per la
    /// richiesta corrente. Garantisce che l'aggiunta dei claim al principal non provochi una nuova invocazione.
    /// </summary>
    private static readonly object InProgressKey = new();

    private readonly IRbacClient _rbacClient;
    private readonly IRbacRoleCache _cache;
    private readonly RbacOptions _options;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<RemoteRolesClaimsTransformation> _logger;

    public RemoteRolesClaimsTransformation(
        IRbacClient rbacClient,
        IRbacRoleCache cache,
        IOptions<RbacOptions> options,
        IHttpContextAccessor httpContextAccessor,
        ILogger<RemoteRolesClaimsTransformation> logger)
    {
        _rbacClient = rbacClient;
        _cache = cache;
        _options = options.Value;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
    {
        // Anonymous principals and users without a fiscal code pass through unchanged, with no
        // RBAC call.
        if (principal.Identity is not ClaimsIdentity { IsAuthenticated: true })
        {
            return principal;
        }

        var cf = FiscalCodeClaims.Resolve(principal);
        if (string.IsNullOrWhiteSpace(cf))
        {
            return principal;
        }

        // Without an HttpContext the reentrancy guard is skipped and the transformation always
        // runs.
        var items = _httpContextAccessor.HttpContext?.Items;
        if (items is not null && items.ContainsKey(InProgressKey))
        {
            return principal; // trasformazione in corso per questa richiesta: salta la ri-invocazione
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
            // The key is removed in finally, so a failed call does not block later transformations
            // in the same request.
            items?.Remove(InProgressKey);
        }
    }

    private async Task<ClaimsPrincipal> TransformCoreAsync(ClaimsPrincipal principal, string cf)
    {
        var roles = await GetRoleNamesAsync(cf).ConfigureAwait(false);
        // A null result (failure or backoff) and an empty list both return the original principal
        // untouched.
        if (roles is null || roles.Count == 0)
        {
            return principal; // indisponibilità o risposta vuota: nessun claim da aggiungere
        }

        // Idempotenza su più passate: lavoriamo su una copia, senza mutare il principal intermedio.
        var result = new ClaimsPrincipal(principal.Identities.Select(i => i.Clone()));
        // Roles go only on result.Identity, which by default is the first cloned identity. Other
        // identities receive none.
        if (result.Identity is not ClaimsIdentity identity)
        {
            return principal;
        }

        // Ogni ruolo RBAC è emesso su tutti i tipi di claim di ruolo riconosciuti, così che IsInRole
        // lo veda qualunque sia il RoleClaimType dell'identità. I ruoli emessi dall'IdP sono scartati
        // a monte (IamClaimsMapper.DiscardIdentityProviderRoles).
        foreach (var role in roles)
        {
            foreach (var type in RoleClaimTypes.EmissionTypesFor(identity))
            {
                AddRoleClaim(identity, type, role);
            }
        }

        return result;
    }

    /// <summary>Aggiunge un claim di ruolo salvo che esista già la coppia tipo/valore, per evitare duplicati su più passate della trasformazione.</summary>
    private static void AddRoleClaim(ClaimsIdentity identity, string claimType, string roleName)
    {
        // The type is compared case-insensitively, as in RoleClaimTypes, and the value ordinally:
        // "Admin" and "admin" are distinct roles.
        var alreadyPresent = identity.Claims.Any(c =>
            string.Equals(c.Type, claimType, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(c.Value, roleName, StringComparison.Ordinal));

        if (!alreadyPresent)
        {
            identity.AddClaim(new Claim(claimType, roleName));
        }
    }

    /// <summary>
    /// Restituisce i ruoli dell'utente consultando prima la cache, poi il servizio RBAC.
    /// Restituisce <c>null</c> in caso di fallimento o di risposta di errore (l'utente prosegue senza
    /// i ruoli remoti) e valorizza il backoff.
    /// </summary>
    private async Task<IReadOnlyList<string>?> GetRoleNamesAsync(string cf)
    {
        // A cached empty list also counts as a hit, so users without roles skip the remote call
        // while the entry is cached.
        if (_cache.TryGetRoles(cf, out var cached) && cached is not null)
        {
            return cached;
        }

        // During the backoff after a failure no call is made, and the user gets no remote roles.
        if (_cache.IsInBackoff(cf))
        {
            return null;
        }

        // The token may be null when there is no context, no stored token, or a read error. It is
        // passed on as is.
        var accessToken = await TryGetAccessTokenAsync().ConfigureAwait(false);
        var cancellationToken = _httpContextAccessor.HttpContext?.RequestAborted ?? CancellationToken.None;
        var result = await _rbacClient.GetUserRolesAsync(cf, accessToken, cancellationToken).ConfigureAwait(false);

        if (!result.IsSuccess || result.Value is null)
        {
            // Failures are recorded for backoff and never cached, so the next attempt waits for
            // the configured retry delay.
            _cache.RecordFailure(cf);
            _logger.LogError(
                "Risoluzione ruoli RBAC non riuscita per {FiscalCode}: {Error}. L'utente prosegue senza i ruoli remoti; nuovo tentativo fra {RetrySeconds}s.",
                cf, result.Error, _options.FailureRetrySeconds);
            return null;
        }

        // Only role names are kept, and blank names are dropped before caching.
        var roles = result.Value.Select(r => r.Name).Where(name => !string.IsNullOrWhiteSpace(name)).ToList();

        // Si cachano anche i ruoli vuoti (`[]`): l'assenza è una risposta positiva e cacharla evita
        // una chiamata al servizio per ogni richiesta dell'utente senza ruoli.
        _cache.SetRoles(cf, roles);
        return roles;
    }

    /// <summary>Recupera l'access token persistito nella sessione di autenticazione; <c>null</c> se assente.</summary>
    private async Task<string?> TryGetAccessTokenAsync()
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext is null)
        {
            return null;
        }

        try
        {
            return await httpContext.GetTokenAsync("access_token").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Recupero dell'access_token non riuscito.");
            return null;
        }
    }
}
