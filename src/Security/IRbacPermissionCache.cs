namespace dRBACs.Client.Security;

/// <summary>
/// Cache delle permission RBAC per codice fiscale, con backoff dopo un fallimento del servizio.
/// </summary>
public interface IRbacPermissionCache
{
    bool TryGetPermissions(string fiscalCode, out IReadOnlyList<string>? permissions);

    void SetPermissions(string fiscalCode, IReadOnlyList<string> permissions);

    bool IsInBackoff(string fiscalCode);

    void RecordFailure(string fiscalCode);

    /// <summary>Rimuove permission e backoff del codice fiscale, dopo una modifica riuscita.</summary>
    void Invalidate(string fiscalCode);
}
