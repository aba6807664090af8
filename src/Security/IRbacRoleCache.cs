namespace dRBACs.Client.Security;

/// <summary>
/// Cache dei ruoli RBAC per codice fiscale, con backoff dopo un fallimento del servizio.
/// </summary>
public interface IRbacRoleCache
{
    bool TryGetRoles(string fiscalCode, out IReadOnlyList<string>? roles);

    void SetRoles(string fiscalCode, IReadOnlyList<string> roles);

    bool IsInBackoff(string fiscalCode);

    void RecordFailure(string fiscalCode);

    /// <summary>Rimuove ruoli e backoff del codice fiscale, dopo una modifica riuscita.</summary>
    void Invalidate(string fiscalCode);
}
