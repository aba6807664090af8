using dRBACs.Client.Models;

namespace dRBACs.Client.Iam.EmployeeDirectory;

/// <summary>Client del servizio dell'anagrafica dipendenti.</summary>
public interface IEmployeeDirectoryClient
{
    /// <summary>
    /// Le posizioni registrate per il codice fiscale. L'autorizzazione di servizio, se
    /// configurata, ha priorità sull'access token dell'utente.
    /// </summary>
    Task<RbacResult<IReadOnlyList<EmployeeDto>>> GetByFiscalCodeAsync(string fiscalCode, string? accessToken = null, CancellationToken ct = default);
}
