namespace dRBACs.Client.Models;

/// <summary>
/// Rappresenta un ruolo di dominio restituito dal servizio Dependable RBACs.
/// </summary>
public class RbacRoleDto
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// The role claim value comes from Name, and blank names are dropped.
    /// </summary>
    public string Name { get; set; } = string.Empty;
}
