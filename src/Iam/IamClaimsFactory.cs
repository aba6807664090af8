/*
 * Turns an IamUserProfile into a flat list of claims for the principal. For names it prefers the
 * SPID user data over the userinfo block, and for email it prefers the SAML email attribute over
 * the userinfo mail. Every value passes through Add, so a missing or blank value produces no claim
 * and each kept value is trimmed.
 */
using System.Globalization;
using System.Security.Claims;

namespace dRBACs.Client.Iam;

/// <summary>
/// Costruisce i claim standard del principal a partire dal profilo IAM (nome, cognome,
/// codice fiscale, recapiti e dati SPID).
/// </summary>
public static class IamClaimsFactory
{
    private const string SamlEmailAttribute = "email";
    private const string SamlDigitalAddressAttribute = "digitalAddress";

    /// <summary>
    /// ToTitleCase leaves words written wholly in capitals unchanged, so TitleCase lowercases first
    /// with this culture's TextInfo; "MARIO ROSSI" becomes "Mario Rossi".
    /// </summary>
    private static readonly CultureInfo Italian = new("it-IT");

    /// <summary>Elenco dei claim standard derivabili dal profilo IAM.</summary>
    public static IReadOnlyList<Claim> BuildClaims(IamUserProfile profile)
    {
        var claims = new List<Claim>();
        var spid = profile.SpidUserData;
        var userInfo = profile.UserInfo;

        Add(claims, ClaimTypes.GivenName, TitleCase(spid?.GivenName ?? userInfo?.GivenName));
        Add(claims, ClaimTypes.Surname, TitleCase(spid?.FamilyName ?? userInfo?.FamilyName));
        Add(claims, ClaimTypes.SerialNumber, profile.FiscalCode);

        // When the attribute is absent, TryGetValue leaves the variable null, so the email claim
        // falls back to the userinfo mail.
        profile.SamlAttributes.TryGetValue(SamlEmailAttribute, out var samlMail);
        profile.SamlAttributes.TryGetValue(SamlDigitalAddressAttribute, out var digitalAddress);

        Add(claims, "spid:email", samlMail ?? userInfo?.Mail);
        Add(claims, "spid:pec", digitalAddress);
        Add(claims, "spid:mobilePhone", spid?.Telephone);
        Add(claims, "spid:address.street", spid?.Address?.StreetAddress);
        Add(claims, "spid:address.postalCode", spid?.Address?.PostalCode);
        Add(claims, "spid:address.province", spid?.Address?.Region);
        Add(claims, "spid:address.municipality", spid?.Address?.Locality);
        Add(claims, "spid:address.country", spid?.Address?.Country);
        Add(claims, "spid:channel", spid?.IdentityChannel);
        Add(claims, "spid:idp", spid?.IdentityProvider);

        return claims;
    }

    private static void Add(ICollection<Claim> claims, string type, string? value)
    {
        // Whitespace-only values are dropped too, so the list can hold fewer claims than the
        // fields tried here, down to none for an empty profile.
        if (!string.IsNullOrWhiteSpace(value))
        {
            claims.Add(new Claim(type, value.Trim()));
        }
    }

    /// <summary>SPID trasmette i nomi in tutto maiuscolo: la forma canonica è titlecase.</summary>
    private static string? TitleCase(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : Italian.TextInfo.ToTitleCase(value.ToLowerInvariant());
}
