/*
 * Carries one employment record from the employee directory, deserialized from JSON whose keys are
 * the uppercase names in the attributes. Every value, dates included, is kept as text, and a key
 * absent from the payload leaves its property null. EmployeeSelection reads the username, fiscal
 * code, state and expiry to choose one record per fiscal code. ParseEpoch turns a date string
 * holding Unix seconds into an instant and returns null, instead of throwing, on blank or
 * non-numeric text.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace dRBACs.Client.Iam.EmployeeDirectory;

/// <summary>
/// Un impiego per un codice fiscale, così come lo restituisce il servizio esterno.
/// Tutti i campi sono stringhe, date comprese.
/// </summary>
public class EmployeeDto
{
    /// <summary>
    /// EmployeeSelection never chooses a record whose username is null or whitespace. The claims
    /// transformation adds the chosen value trimmed.
    /// </summary>
    [JsonPropertyName("USERNAME")]
    public string? Username { get; set; }

    [JsonPropertyName("USER_ID")]
    public string? UserId { get; set; }

    /// <summary>
    /// Compared with the requested code after trimming and ignoring case. A blank value here lets
    /// the record match any requested code.
    /// </summary>
    [JsonPropertyName("CODICE_FISCALE")]
    public string? CodiceFiscale { get; set; }

    [JsonPropertyName("MATRICOLA")]
    public string? Matricola { get; set; }

    [JsonPropertyName("NOME")]
    public string? Nome { get; set; }

    [JsonPropertyName("COGNOME")]
    public string? Cognome { get; set; }

    [JsonPropertyName("SESSO")]
    public string? Sesso { get; set; }

    [JsonPropertyName("DATA_NASCITA")]
    public string? DataNascita { get; set; }

    [JsonPropertyName("LUOGO_NASCITA")]
    public string? LuogoNascita { get; set; }

    [JsonPropertyName("EMAIL")]
    public string? Email { get; set; }

    [JsonPropertyName("EMAIL_SECONDARIA")]
    public string? EmailSecondaria { get; set; }

    [JsonPropertyName("CELLULARE")]
    public string? Cellulare { get; set; }

    [JsonPropertyName("DIPARTIMENTO")]
    public string? Dipartimento { get; set; }

    [JsonPropertyName("ID_DIPARTIMENTO")]
    public string? IdDipartimento { get; set; }

    [JsonPropertyName("CDC")]
    public string? Cdc { get; set; }

    [JsonPropertyName("ID_CDC")]
    public string? IdCdc { get; set; }

    [JsonPropertyName("SEDE")]
    public string? Sede { get; set; }

    [JsonPropertyName("ID_SEDE")]
    public string? IdSede { get; set; }

    [JsonPropertyName("EDIFICIO")]
    public string? Edificio { get; set; }

    [JsonPropertyName("ID_EDIFICIO")]
    public string? IdEdificio { get; set; }

    [JsonPropertyName("SOCIETA")]
    public string? Societa { get; set; }

    [JsonPropertyName("ID_SOCIETA")]
    public string? IdSocieta { get; set; }

    [JsonPropertyName("RESPONSABILI")]
    public string? Responsabili { get; set; }

    [JsonPropertyName("CONTRATTO")]
    public string? Contratto { get; set; }

    [JsonPropertyName("ID_CONTRATTO")]
    public string? IdContratto { get; set; }

    [JsonPropertyName("QUALIFICA")]
    public string? Qualifica { get; set; }

    [JsonPropertyName("ID_QUALIFICA")]
    public string? IdQualifica { get; set; }

    [JsonPropertyName("MANSIONE")]
    public string? Mansione { get; set; }

    [JsonPropertyName("ID_MANSIONE")]
    public string? IdMansione { get; set; }

    [JsonPropertyName("CATEGORIA_RISCHIO_MANSIONE")]
    public string? CategoriaRischioMansione { get; set; }

    [JsonPropertyName("ID_CATEGORIA_RISCHIO_MANSIONE")]
    public string? IdCategoriaRischioMansione { get; set; }

    [JsonPropertyName("INCARICO")]
    public string? Incarico { get; set; }

    [JsonPropertyName("ID_INCARICO")]
    public string? IdIncarico { get; set; }

    [JsonPropertyName("CODICE_INCARICO")]
    public string? CodiceIncarico { get; set; }

    [JsonPropertyName("RUOLO")]
    public string? Ruolo { get; set; }

    [JsonPropertyName("ID_RUOLO")]
    public string? IdRuolo { get; set; }

    [JsonPropertyName("NATURA")]
    public string? Natura { get; set; }

    [JsonPropertyName("ID_NATURA")]
    public string? IdNatura { get; set; }

    [JsonPropertyName("TIPO_DIPENDENTE")]
    public string? TipoDipendente { get; set; }

    [JsonPropertyName("ID_TIPO_DIPENDENTE")]
    public string? IdTipoDipendente { get; set; }

    [JsonPropertyName("CODICE_TIPO_DIPENDENTE")]
    public string? CodiceTipoDipendente { get; set; }

    [JsonPropertyName("TIPO_RAPPORTO")]
    public string? TipoRapporto { get; set; }

    [JsonPropertyName("ID_TIPO_RAPPORTO")]
    public string? IdTipoRapporto { get; set; }

    [JsonPropertyName("GRUPPO")]
    public string? Gruppo { get; set; }

    [JsonPropertyName("ID_GRUPPO")]
    public string? IdGruppo { get; set; }

    /// <summary>
    /// Only a value equal to Attivo, ignoring case and surrounding spaces, counts as active. Any
    /// other value, or null, only lowers the record's preference in EmployeeSelection.
    /// </summary>
    [JsonPropertyName("STATO")]
    public string? Stato { get; set; }

    [JsonPropertyName("ID_STATO")]
    public string? IdStato { get; set; }

    [JsonPropertyName("DATA_ASSUNZIONE")]
    public string? DataAssunzione { get; set; }

    [JsonPropertyName("DATA_DECORRENZA")]
    public string? DataDecorrenza { get; set; }

    /// <summary>
    /// Read through ParseEpoch as whole Unix seconds, where NumberStyles.Integer allows surrounding
    /// spaces and a sign but no decimal point. For example, "0" gives 1970-01-01T00:00:00+00:00 and
    /// " 60 " gives one minute later, while "1.5", "" or an ISO date give null. A record with a
    /// null expiry is treated as not expired.
    /// </summary>
    [JsonPropertyName("DATA_SCADENZA")]
    public string? DataScadenza { get; set; }

    /// <summary>
    /// Converte un istante espresso in secondi Unix. <c>null</c> per stringa vuota,
    /// campo mancante o valore non numerico (nessuna eccezione al punto di lettura).
    /// </summary>
    public static DateTimeOffset? ParseEpoch(string? value)
        => long.TryParse(value, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var seconds)
            ? DateTimeOffset.FromUnixTimeSeconds(seconds)
            : null;
}
