/*
 * Wraps the dRBAC HTTP API behind RbacResult values. Reads go through GetListAsync or
 * GetPermissionsAsync. Mutations go through MutateRolesAsync or MutatePermissionsAsync, which call
 * SendAsync and invalidate the fiscal code's role or permission cache entry only on success. Every
 * request is built by BuildRequest, which attaches the bearer token when one is given. Non-2xx
 * statuses, null bodies and exceptions become failures instead of throwing, except cancellation
 * requested through the caller's token.
 */
using dRBACs.Client.Configuration;
using dRBACs.Client.Models;
using dRBACs.Client.Security;
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace dRBACs.Client.Services;

public class RbacClient : IRbacClient
{
    private readonly HttpClient _http;
    private readonly ILogger<RbacClient> _logger;
    /// <summary>
    /// Both caches are optional constructor arguments; when absent, mutations still work but
    /// nothing is invalidated.
    /// </summary>
    private readonly IRbacRoleCache? _roleCache;
    private readonly IRbacPermissionCache? _permissionCache;

    public RbacClient(HttpClient http,
        ILogger<RbacClient> logger,
        IRbacRoleCache? cache = null,
        IRbacPermissionCache? permissionCache = null)
    {
        _http = http;
        _logger = logger;
        _roleCache = cache;
        _permissionCache = permissionCache;
    }

    /// <summary>
    /// Reads never consult the role cache here. Every path segment goes through
    /// Uri.EscapeDataString, so a fiscal code containing '/' becomes '%2F' and stays one segment.
    /// </summary>
    public Task<RbacResult<IReadOnlyList<RbacRoleDto>>> GetUserRolesAsync(string cf, string? accessToken = null, CancellationToken ct = default)
        => GetListAsync<RbacRoleDto>($"api/user-roles/{Uri.EscapeDataString(cf)}", accessToken, ct);

    public Task<RbacResult<IReadOnlyList<RbacRoleDto>>> GetAllRolesAsync(string? accessToken = null, CancellationToken ct = default)
        => GetListAsync<RbacRoleDto>("api/roles", accessToken, ct);

    public Task<RbacResult<IReadOnlyList<UserRoleDto>>> GetAllUserRolesAsync(string? accessToken = null, CancellationToken ct = default)
        => GetListAsync<UserRoleDto>("api/user-roles", accessToken, ct);

    // POST /api/user-roles/{cf}/roles/{roleId}
    public Task<RbacResult<bool>> AddRoleToUserAsync(string cf, string roleId, string? accessToken = null, CancellationToken ct = default)
        => MutateRolesAsync(HttpMethod.Post, cf, $"api/user-roles/{Uri.EscapeDataString(cf)}/roles/{Uri.EscapeDataString(roleId)}", accessToken, ct);

    // DELETE /api/user-roles/{cf}/roles/{roleId}
    public Task<RbacResult<bool>> RemoveRoleFromUserAsync(string cf, string roleId, string? accessToken = null, CancellationToken ct = default)
        => MutateRolesAsync(HttpMethod.Delete, cf, $"api/user-roles/{Uri.EscapeDataString(cf)}/roles/{Uri.EscapeDataString(roleId)}", accessToken, ct);

    // Permission: le letture non sono mai cacheate in questo client; la cache
    // è applicata dal consumer (claims transformation).

    // GET /api/user-permissions/{cf}
    public Task<RbacResult<IReadOnlyList<string>>> GetUserPermissionsAsync(string cf, string? accessToken = null, CancellationToken ct = default)
        => GetPermissionsAsync($"api/user-permissions/{Uri.EscapeDataString(cf)}", accessToken, ct);

    // PUT /api/user-permissions/{cf} body: [...]
    public Task<RbacResult<bool>> ReplaceUserPermissionsAsync(string cf, IReadOnlyList<string> permissions, string? accessToken = null, CancellationToken ct = default)
        => MutatePermissionsAsync(HttpMethod.Put, cf, $"api/user-permissions/{Uri.EscapeDataString(cf)}", permissions, accessToken, ct);

    // POST /api/user-permissions/{cf} body: { "permission": "<code>" }
    public Task<RbacResult<bool>> AddPermissionToUserAsync(string cf, string permission, string? accessToken = null, CancellationToken ct = default)
        => MutatePermissionsAsync(HttpMethod.Post, cf, $"api/user-permissions/{Uri.EscapeDataString(cf)}", new { permission }, accessToken, ct);

    // DELETE /api/user-permissions/{cf}/{permission} (codice in escape/URL-encoded)
    public Task<RbacResult<bool>> RemovePermissionFromUserAsync(string cf, string permission, string? accessToken = null, CancellationToken ct = default)
        => MutatePermissionsAsync(HttpMethod.Delete, cf, $"api/user-permissions/{Uri.EscapeDataString(cf)}/{Uri.EscapeDataString(permission)}", null, accessToken, ct);

    /// <summary>
    /// Unlike GetListAsync, this expects a UserPermissionsDto object rather than a bare JSON array,
    /// and a DTO whose Permissions is null becomes an empty successful list.
    /// </summary>
    private async Task<RbacResult<IReadOnlyList<string>>> GetPermissionsAsync(string uri, string? accessToken, CancellationToken ct)
    {
        try
        {
            using var request = BuildRequest(HttpMethod.Get, uri, accessToken);
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // The numeric status is kept on the failure, so callers can tell an HTTP rejection
                // such as 404 from an exception path, which passes no code.
                var code = (int)response.StatusCode;
                _logger.LogWarning("RBAC GET {Uri} ha risposto {StatusCode}.", uri, code);
                return RbacResult<IReadOnlyList<string>>.Failure($"GET {uri} -> {code}", code);
            }

            // ReadFromJsonAsync yields null only for a JSON null body; malformed JSON throws
            // instead and lands in the catch below.
            var dto = await response.Content.ReadFromJsonAsync<UserPermissionsDto>(cancellationToken: ct)
                .ConfigureAwait(false);
            if (dto is null)
            {
                _logger.LogWarning("RBAC GET {Uri}: risposta 2xx con corpo nullo o non deserializzabile.", uri);
                return RbacResult<IReadOnlyList<string>>.Failure($"GET {uri} -> corpo non deserializzabile", null);
            }

            return RbacResult<IReadOnlyList<string>>.Success(dto.Permissions ?? new List<string>());
        }
        catch (Exception ex) when (!(ct.IsCancellationRequested && ex is OperationCanceledException))
        {
            // The exception filter lets OperationCanceledException escape only when the caller's
            // token was cancelled. Any other cancellation, such as an HttpClient timeout, is
            // caught here and reported as a failure.
            _logger.LogWarning(ex, "RBAC GET {Uri} non riuscita.", uri);
            return RbacResult<IReadOnlyList<string>>.Failure(ex.Message);
        }
    }

    private async Task<RbacResult<bool>> MutatePermissionsAsync(
        HttpMethod method, string cf, string uri, object? body, string? accessToken, CancellationToken ct)
    {
        // The body, if any, is serialized by SendAsync; the DELETE variant passes null and so
        // sends no content.
        var result = await SendAsync(method, uri, accessToken, ct, body).ConfigureAwait(false);
        if (result.IsSuccess)
        {
            // Runs only after a 2xx and removes both the cached list and any backoff mark, so the
            // next transformation refetches; a failed mutation leaves the old entry until its TTL
            // ends.
            _permissionCache?.Invalidate(cf);
        }
        return result;
    }

    private async Task<RbacResult<bool>> MutateRolesAsync(HttpMethod method, string cf, string uri, string? accessToken, CancellationToken ct)
    {
        var result = await SendAsync(method, uri, accessToken, ct).ConfigureAwait(false);
        if (result.IsSuccess)
        {
            // Same rule for roles: the entry and backoff for this fiscal code are dropped only on
            // success.
            _roleCache?.Invalidate(cf);
        }
        return result;
    }

    private static HttpRequestMessage BuildRequest(HttpMethod method, string uri, string? accessToken)
    {
        var request = new HttpRequestMessage(method, uri);
        // A null or blank token adds no per-request Authorization header.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        return request;
    }

    private async Task<RbacResult<IReadOnlyList<T>>> GetListAsync<T>(string uri, string? accessToken, CancellationToken ct)
    {
        try
        {
            using var request = BuildRequest(HttpMethod.Get, uri, accessToken);
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var code = (int)response.StatusCode;
                _logger.LogWarning("RBAC GET {Uri} ha risposto {StatusCode}.", uri, code);
                return RbacResult<IReadOnlyList<T>>.Failure($"GET {uri} -> {code}", code);
            }

            // The body must be a JSON array whose elements deserialize into T.
            var items = await response.Content.ReadFromJsonAsync<List<T>>(cancellationToken: ct).ConfigureAwait(false);
            if (items is null)
            {
                _logger.LogWarning("RBAC GET {Uri}: risposta 2xx con corpo nullo o non deserializzabile.", uri);
                return RbacResult<IReadOnlyList<T>>.Failure($"GET {uri} -> corpo non deserializzabile", null);
            }

            return RbacResult<IReadOnlyList<T>>.Success(items);
        }
        catch (Exception ex) when (!(ct.IsCancellationRequested && ex is OperationCanceledException))
        {
            _logger.LogWarning(ex, "RBAC GET {Uri} non riuscita.", uri);
            return RbacResult<IReadOnlyList<T>>.Failure(ex.Message);
        }
    }

    private async Task<RbacResult<bool>> SendAsync(HttpMethod method, string uri, string? accessToken, CancellationToken ct, object? body = null)
    {
        try
        {
            using var request = BuildRequest(method, uri, accessToken);
            if (body is not null)
            {
                // The runtime type is passed as the input type. AddPermissionToUserAsync's
                // anonymous object is written as {"permission": "<code>"}, and
                // ReplaceUserPermissionsAsync's list is written as a JSON array.
                request.Content = JsonContent.Create(body, body.GetType());
            }

            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var code = (int)response.StatusCode;
                _logger.LogWarning("RBAC {Method} {Uri} ha risposto {StatusCode}.", method.Method, uri, code);
                return RbacResult<bool>.Failure($"{method.Method} {uri} -> {code}", code);
            }

            // Success always carries true, and the response body is not read.
            return RbacResult<bool>.Success(true);
        }
        catch (Exception ex) when (!(ct.IsCancellationRequested && ex is OperationCanceledException))
        {
            _logger.LogWarning(ex, "RBAC {Method} {Uri} non riuscita.", method.Method, uri);
            return RbacResult<bool>.Failure(ex.Message);
        }
    }
}
