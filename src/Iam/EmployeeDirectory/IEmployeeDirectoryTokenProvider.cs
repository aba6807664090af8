using System.Net.Http.Headers;

namespace dRBACs.Client.Iam.EmployeeDirectory;

/// <summary>Fornisce l'autorizzazione di servizio per l'anagrafica dipendenti.</summary>
public interface IEmployeeDirectoryTokenProvider
{
    /// <summary>
    /// L'header di autorizzazione da usare, o <c>null</c> se non sono configurati endpoint e
    /// credenziali del token o se il token non è ottenibile.
    /// </summary>
    Task<AuthenticationHeaderValue?> GetAuthorizationAsync(CancellationToken ct);
}
