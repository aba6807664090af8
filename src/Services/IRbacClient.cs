using dRBACs.Client.Models;

namespace dRBACs.Client.Services;

/// <summary>
/// Client dell'API di Dependable RBACs: lettura di ruoli, assegnazioni e permission, e
/// modifica di ruoli e permission di un utente identificato dal codice fiscale. Una modifica
/// riuscita invalida la cache di quel codice fiscale.
/// </summary>
public interface IRbacClient
{
    /// <summary>Ruoli assegnati all'utente.</summary>
    Task<RbacResult<IReadOnlyList<RbacRoleDto>>> GetUserRolesAsync(string cf, string? accessToken = null, CancellationToken ct = default);

    /// <summary>Tutti i ruoli definiti nel servizio.</summary>
    Task<RbacResult<IReadOnlyList<RbacRoleDto>>> GetAllRolesAsync(string? accessToken = null, CancellationToken ct = default);

    /// <summary>Tutte le assegnazioni utente-ruoli.</summary>
    Task<RbacResult<IReadOnlyList<UserRoleDto>>> GetAllUserRolesAsync(string? accessToken = null, CancellationToken ct = default);

    /// <summary>Assegna un ruolo all'utente.</summary>
    Task<RbacResult<bool>> AddRoleToUserAsync(string cf, string roleId, string? accessToken = null, CancellationToken ct = default);

    /// <summary>Revoca un ruolo all'utente.</summary>
    Task<RbacResult<bool>> RemoveRoleFromUserAsync(string cf, string roleId, string? accessToken = null, CancellationToken ct = default);

    /// <summary>Permission effettive dell'utente.</summary>
    Task<RbacResult<IReadOnlyList<string>>> GetUserPermissionsAsync(string cf, string? accessToken = null, CancellationToken ct = default);

    /// <summary>Sostituisce l'intero insieme delle permission dell'utente.</summary>
    Task<RbacResult<bool>> ReplaceUserPermissionsAsync(string cf, IReadOnlyList<string> permissions, string? accessToken = null, CancellationToken ct = default);

    /// <summary>Aggiunge una permission all'utente.</summary>
    Task<RbacResult<bool>> AddPermissionToUserAsync(string cf, string permission, string? accessToken = null, CancellationToken ct = default);

    /// <summary>Revoca una permission all'utente.</summary>
    Task<RbacResult<bool>> RemovePermissionFromUserAsync(string cf, string permission, string? accessToken = null, CancellationToken ct = default);
}
