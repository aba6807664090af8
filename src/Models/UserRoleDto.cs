namespace dRBACs.Client.Models;

/// <summary>
/// L'insieme dei ruoli di dominio associati a un utente, identificato dal suo codice fiscale,
/// come scambiato con il servizio Dependable RBACs.
/// </summary>
public class UserRoleDto
{
    /// <summary>Identificativo dell'associazione.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Codice fiscale dell'utente.</summary>
    public string FiscalCode { get; set; } = string.Empty;

    /// <summary>Identificativi dei ruoli assegnati.</summary>
    public List<string> RoleIds { get; set; } = new();

    /// <summary>Permessi associati all'utente.</summary>
    public List<string> Permissions { get; set; } = new();
}
