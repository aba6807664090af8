using System.Text.Json;
using System.Text.Json.Serialization;

namespace dRBACs.Client.Iam;

/// <summary>Profilo tecnico derivato da userinfo, SpidUserData e attributi SAML.</summary>
public sealed class IamUserProfile
{
    private IamUserProfile(
        IamUserInfo? userInfo,
        SpidUserData? spidUserData,
        IReadOnlyDictionary<string, string> samlAttributes)
    {
        UserInfo = userInfo;
        SpidUserData = spidUserData;
        SamlAttributes = samlAttributes;
    }

    public IamUserInfo? UserInfo { get; }
    public SpidUserData? SpidUserData { get; }
    public IReadOnlyDictionary<string, string> SamlAttributes { get; }

    public string? FiscalCode
        => FirstNonEmpty(SpidUserData?.TaxId, UserInfo?.Cf, UserInfo?.FiscalNumber, UserInfo?.TaxId)
            ?.Trim().ToUpperInvariant();

    public static IamUserProfile Parse(string? rawJson, out string? parseError)
    {
        parseError = null;
        IamUserInfo? userInfo = null;
        if (!string.IsNullOrWhiteSpace(rawJson))
        {
            try
            {
                userInfo = JsonSerializer.Deserialize<IamUserInfo>(rawJson);
            }
            catch (JsonException exception)
            {
                parseError = $"user_info non deserializzabile: {exception.Message}";
            }
        }

        SpidUserData? spidData = null;
        if (!string.IsNullOrWhiteSpace(userInfo?.UserData))
        {
            try
            {
                spidData = JsonSerializer.Deserialize<SpidUserData>(userInfo.UserData);
            }
            catch (JsonException exception)
            {
                parseError = $"user_data non deserializzabile: {exception.Message}";
            }
        }

        return new IamUserProfile(userInfo, spidData, SamlAttributeReader.ExtractAttributes(spidData?.RawResponse));
    }

    private static string? FirstNonEmpty(params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate))
                return candidate;
        }

        return null;
    }
}
