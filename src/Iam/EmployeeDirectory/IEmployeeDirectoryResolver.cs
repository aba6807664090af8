namespace dRBACs.Client.Iam.EmployeeDirectory;

/// <summary>Risolve il dipendente corrente a partire dal codice fiscale.</summary>
public interface IEmployeeDirectoryResolver
{
    /// <summary>
    /// La posizione scelta per il codice fiscale, o <c>null</c> se l'anagrafica non ne ha una
    /// utilizzabile o non è raggiungibile.
    /// </summary>
    Task<EmployeeDto?> ResolveAsync(string fiscalCode, string? accessToken, CancellationToken ct);
}
