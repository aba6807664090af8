namespace dRBACs.Client.Iam.EmployeeDirectory;

public class EmployeeDirectoryOptions
{
    public const string SectionName = "EmployeeDirectory";

    /// <summary>
    /// Abilita la consultazione dell'anagrafica dipendenti.
    /// </summary>
    public bool Enabled { get; set; }

    public string? BaseUrl { get; set; }

    /// <summary>
    /// Template del path interrogato.
    /// Il token <c>{cf}</c> è sostituito con il codice fiscale dell'utente, dopo
    /// <c>Uri.EscapeDataString</c>: un'eventuale "/" o "?" nel valore ricevuto dall'IAM
    /// non può alterare il path né introdurre query string.
    /// </summary>
    public string LookupPath { get; set; } = "api/dipendenti/{cf}";

    public string? AuthTokenUrl { get; set; }

    public string? AuthBasicCredentials { get; set; }

    public string? AuthClientId { get; set; }

    public string? AuthClientSecret { get; set; }

    public string? ApiKey { get; set; }

    /// <summary>
    /// Margine (in secondi) sottratto alla scadenza del token di servizio.
    /// </summary>
    public int TokenExpiryMarginSeconds { get; set; } = 60;

    public string ApiKeyHeader { get; set; } = "X-Api-Key";

    public int CacheTtlMinutes { get; set; } = 60;

    /// <summary>
    /// Per quanto tempo (in secondi) non interrogare più l'anagrafica dopo un fallimento.
    /// Il login non è bloccato dall'anagrafica: l'utente prosegue senza username aziendale.
    /// </summary>
    public int FailureRetrySeconds { get; set; } = 15;

    /// <summary>
    /// Claim che trasporta il username aziendale restituito dall'anagrafica.
    /// Default <c>preferred_username</c> (standard OIDC Core §5.1).
    /// </summary>
    public string UsernameClaimType { get; set; } = "preferred_username";
}
