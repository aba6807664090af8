using System.Text.Json;
using System.Text.Json.Serialization;

namespace dRBACs.Client.Iam;

/// <summary>
/// Risposta dello user_info_api del profilo spid-oidc-iam.
/// </summary>
public class IamUserInfo
{
    [JsonPropertyName("mail")]
    public string? Mail { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    /// <summary>Codice fiscale.</summary>
    [JsonPropertyName("cf")]
    public string? Cf { get; set; }

    [JsonPropertyName("taxID")]
    public string? TaxId { get; set; }

    [JsonPropertyName("fiscal_number")]
    public string? FiscalNumber { get; set; }

    [JsonPropertyName("sub")]
    public string? Sub { get; set; }

    [JsonPropertyName("givenName")]
    public string? GivenName { get; set; }

    [JsonPropertyName("familyName")]
    public string? FamilyName { get; set; }

    /// <summary>Attributi SPID serializzati in JSON.</summary>
    [JsonPropertyName("user_data")]
    public string? UserData { get; set; }
}
