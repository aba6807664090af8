namespace dRBACs.Client.Iam;

/// <summary>
/// Quanto a fondo si valida la risposta dell'IAM (vedi <c>IamOpenIdConnectSetup.ApplyValidationMode</c>).
/// </summary>
public enum IamValidationMode
{
    /// <summary>Validazione completa: metadati di discovery, issuer, firma e nonce.</summary>
    Strict,

    /// <summary>
    /// Metadati e chiavi dalla discovery, senza controllo di issuer; il nonce non è richiesto e un
    /// id_token che ne porta uno non emesso da questo client è rifiutato.
    /// </summary>
    Discovery,

    /// <summary>
    /// Endpoint fissi del profilo spid-oidc-iam, senza controllo di issuer; nonce come in Discovery.
    /// La firma resta verificata con le chiavi del jwks_uri della discovery del provider.
    /// </summary>
    Relaxed,
}
