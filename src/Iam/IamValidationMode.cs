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
    /// Endpoint fissi del profilo spid-oidc-iam, senza discovery né controllo di firma, issuer
    /// e nonce. Solo per IAM che non pubblicano metadati utilizzabili.
    /// </summary>
    Relaxed,
}
