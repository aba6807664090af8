namespace dRBACs.Client.Iam;

/// <summary>Legge lo userinfo dell'IAM con l'access token dell'utente.</summary>
public interface IIamUserInfoClient
{
    /// <summary>Il corpo JSON grezzo dello userinfo; <c>null</c> se l'IAM non risponde o risponde con errore.</summary>
    Task<string?> GetRawUserInfoAsync(string accessToken, CancellationToken ct = default);
}
