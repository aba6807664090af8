using System.Globalization;
using System.Text.Json.Serialization;

namespace dRBACs.Client.Iam;

/// <summary>
/// Attributi SPID veicolati dal provider spid-oidc-iam dentro user_info.user_data.
/// </summary>
public class SpidUserData
{
    [JsonPropertyName("version")]
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? Version { get; set; }

    [JsonPropertyName("sub")]
    public string? Sub { get; set; }

    [JsonPropertyName("givenName")]
    public string? GivenName { get; set; }

    [JsonPropertyName("familyName")]
    public string? FamilyName { get; set; }

    [JsonPropertyName("taxID")]
    public string? TaxId { get; set; }

    [JsonPropertyName("telephone")]
    public string? Telephone { get; set; }

    [JsonPropertyName("address")]
    public SpidAddress? Address { get; set; }

    [JsonPropertyName("electronicId")]
    public SpidElectronicId? ElectronicId { get; set; }

    [JsonPropertyName("physicalId")]
    public SpidPhysicalId? PhysicalId { get; set; }

    [JsonPropertyName("idp")]
    public string? IdentityProvider { get; set; }

    [JsonPropertyName("channel")]
    public string? IdentityChannel { get; set; }

    [JsonPropertyName("rawRequest")]
    public string? RawRequest { get; set; }

    [JsonPropertyName("rawResponse")]
    public string? RawResponse { get; set; }
}

public class SpidAddress
{
    [JsonPropertyName("streetAddress")]
    public string? StreetAddress { get; set; }

    [JsonPropertyName("postalCode")]
    public string? PostalCode { get; set; }

    [JsonPropertyName("addressRegion")]
    public string? Region { get; set; }

    [JsonPropertyName("addressLocality")]
    public string? Locality { get; set; }

    [JsonPropertyName("addressCountry")]
    public string? Country { get; set; }
}

public class SpidElectronicId
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("country")]
    public string? Country { get; set; }

    [JsonPropertyName("id")]
    public string? Id { get; set; }
}

public class SpidPhysicalId
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("documentNumber")]
    public string? DocumentNumber { get; set; }

    [JsonPropertyName("issuer")]
    public string? Issuer { get; set; }

    [JsonPropertyName("issuerDate")]
    public string? RawIssuerDate { get; set; }

    [JsonPropertyName("expirationDate")]
    public string? RawExpirationDate { get; set; }

    // le date sono lette nel formato yyyy-MM-dd, senza fuso orario
    public DateTime? IssuerDate => ParseDate(RawIssuerDate);

    public DateTime? ExpirationDate => ParseDate(RawExpirationDate);

    private static DateTime? ParseDate(string? raw)
        => DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date) ? date : null;
}
