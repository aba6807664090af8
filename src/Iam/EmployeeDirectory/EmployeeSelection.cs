namespace dRBACs.Client.Iam.EmployeeDirectory;

/// <summary>
/// Sceglie l'unico impiego da cui estrarre l'username a partire dalla lista del
/// servizio: un dipendente può comparire più volte (impieghi successivi col medesimo
/// codice fiscale), e senza scelta deterministica il nome dipenderebbe dall'ordine
/// in cui il servizio ha scritto il JSON.
///
/// La regola: fra le voci compatibili col codice fiscale, preferito "Attivo" e
/// non scaduto, in subordine il primo non scaduto, e infine il primo assoluto.
/// </summary>
public static class EmployeeSelection
{
    private const string ActiveStateDescription = "Attivo";

    /// <summary>
    /// L'impiego da cui estrarre l'username, o <c>null</c> se la lista è vuota o non
    /// ha alcuna voce con username compatibile col codice fiscale richiesto.
    /// </summary>
    /// <param name="fiscalCode">
    /// Un codice fiscale non vuoto filtra la lista; gli impieghi senza codice fiscale
    /// valorizzato restano comunque candidati. Con <c>null</c> o vuoto la scelta non
    /// filtra per codice fiscale.
    /// </param>
    /// <param name="now">Istante di riferimento per la scadenza; <c>null</c> è l'UTC attuale.</param>
    public static EmployeeDto? PickCurrent(
        IReadOnlyList<EmployeeDto>? employees,
        string? fiscalCode,
        DateTimeOffset? now = null)
    {
        // A null or empty list returns null before the reference time is read.
        if (employees is null || employees.Count == 0)
        {
            return null;
        }

        var reference = now ?? DateTimeOffset.UtcNow;

        // Voci senza username non sono candidate.
        var matching = employees
            .Where(e => e is not null)
            .Where(e => !string.IsNullOrWhiteSpace(e.Username))
            .Where(e => MatchesFiscalCode(e, fiscalCode))
            .ToList();
        if (matching.Count == 0)
        {
            return null;
        }

        // Each tier keeps the service's order, so among several active, unexpired entries the
        // first one listed wins.
        var current = matching.FirstOrDefault(e => IsActive(e) && !IsExpired(e, reference));
        current ??= matching.FirstOrDefault(e => !IsExpired(e, reference));
        // If every candidate is expired, the first matching entry is returned. For example, from
        // [expired "Cessato", expired "Attivo"] the "Cessato" entry wins.
        return current ?? matching[0];
    }

    /// <summary>
    /// Senza codice fiscale richiesto, o senza codice fiscale sull'impiego, la voce
    /// vale; altrimenti si confronta ignorando maiuscole e spazi laterali.
    /// </summary>
    private static bool MatchesFiscalCode(EmployeeDto employee, string? fiscalCode)
    {
        // An entry without a fiscal code counts as a match for any requested code.
        if (string.IsNullOrWhiteSpace(fiscalCode) || string.IsNullOrWhiteSpace(employee.CodiceFiscale))
        {
            return true;
        }

        return string.Equals(
            employee.CodiceFiscale.Trim(),
            fiscalCode.Trim(),
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsActive(EmployeeDto employee)
        => string.Equals(employee.Stato?.Trim(), ActiveStateDescription, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Senza data di scadenza leggibile un impiego non è scaduto; con la data, è
    /// scaduto solo se strettamente precedente all'istante di riferimento.
    /// </summary>
    private static bool IsExpired(EmployeeDto employee, DateTimeOffset reference)
    {
        var expiry = EmployeeDto.ParseEpoch(employee.DataScadenza);
        // The comparison is strict: an expiry equal to the reference instant still counts as not
        // expired.
        return expiry is not null && expiry.Value < reference;
    }
}
