namespace dRBACs.Client.Models;

/// <summary>
/// Rappresenta i permessi assegnati a un utente a livello di dominio.
/// Questa classe viene usata come DTO nella comunicazione con il servizio esterno Dependable Rbacs.
/// </summary>
public class UserPermissionsDto
{
    public string FiscalCode { get; set; } = string.Empty;
    /// <summary>
    /// A new instance starts with an empty list rather than null.
    /// </summary>
    public List<string> Permissions { get; set; } = new();
}
