namespace dRBACs.Client.Configuration;

/// <summary>
/// Configurazione del client verso il servizio Dependable RBACs, sezione <c>Rbac</c>.
/// </summary>
public class RbacOptions
{
    /// <summary>Nome della sezione di configurazione.</summary>
    public const string SectionName = "Rbac";

    /// <summary>
    /// URL base del servizio RBAC; i path delle API (<c>api/...</c>) sono relativi a questo
    /// indirizzo, che va quindi chiuso da "/".
    /// </summary>
    public string? BaseUrl { get; set; }

    /// <summary>
    /// Durata (in minuti) delle voci di cache di ruoli e permission per codice fiscale.
    /// Zero disattiva la cache.
    /// </summary>
    public int CacheTtlMinutes { get; set; } = 5;

    /// <summary>
    /// Per quanto tempo (in secondi) non interrogare più il servizio per un codice fiscale
    /// dopo un fallimento. Zero disattiva il backoff.
    /// </summary>
    public int FailureRetrySeconds { get; set; } = 30;
}
