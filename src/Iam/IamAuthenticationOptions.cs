using System.Collections.Generic;
using dRBACs.Client.Iam.EmployeeDirectory;

namespace dRBACs.Client.Iam;

/// <summary>
/// Configurazione della federazione con l'IAM regionale (SPID/CIE/IdP), sezione <c>Iam</c>.
/// </summary>
public class IamAuthenticationOptions
{
    /// <summary>Nome della sezione di configurazione.</summary>
    public const string SectionName = "Iam";

    /// <summary>URL base dell'IAM (authority OIDC, senza il path di metadati).</summary>
    public string Authority { get; set; } = "https://iam.pridalin.it";

    /// <summary>Identificativo dell'applicazione (client_id) registrato presso l'IAM.</summary>
    public string? ClientId { get; set; }

    /// <summary>Secret del client OIDC.</summary>
    public string? ClientSecret { get; set; }

    /// <summary>Quanto a fondo si valida la risposta dell'IAM (vedi <see cref="IamValidationMode"/>).</summary>
    public IamValidationMode ValidationMode { get; set; } = IamValidationMode.Strict;

    /// <summary>Ambiti richiesti all'IAM.</summary>
    public string Scopes { get; set; } = "openid profile";

    /// <summary>Schema di autenticazione usato per la challenge.</summary>
    public string? ChallengeScheme { get; set; } = "oidc";

    /// <summary>Claim type usato come <c>NameClaimType</c> del principal.</summary>
    public string NameClaimType { get; set; } = "email";

    /// <summary>Claim type usato come <c>RoleClaimType</c> del principal.</summary>
    public string RoleClaimType { get; set; } = "role";

    /// <summary>
    /// Se <c>true</c> (e se <see cref="UseRbacRoles"/> è attivo), scarta i claim di ruolo emessi
    /// dall'IdP: i ruoli di questa applicazione li decide il servizio Dependable RBACs.
    /// </summary>
    public bool IgnoreIdentityProviderRoles { get; set; } = true;

    /// <summary>
    /// Se <c>true</c>, i ruoli dell'utente sono risolti interrogando il servizio applicativo RBAC
    /// e aggiunti al principal come ruoli.
    /// </summary>
    public bool UseRbacRoles { get; set; } = true;

    /// <summary>
    /// Configurazione della rubrica dei dipendenti, usata per risolvere l'utente autenticato a
    /// partire dal suo codice fiscale.
    /// </summary>
    public EmployeeDirectoryOptions EmployeeDirectory { get; set; } = new();

    /// <summary>Valore di <c>MapInboundClaims</c> del gestore OpenID Connect.</summary>
    public bool MapInboundClaims { get; set; } = false;

    /// <summary>Path cui indirizzare l'accesso negato (403 web) anziché aprire il flusso di challenge.</summary>
    public string? AccessDeniedPath { get; set; }

    /// <summary>
    /// Scrive nel log, in debug, il payload grezzo dello userinfo. Da disattivare in
    /// produzione: il payload contiene dati personali dell'utente.
    /// </summary>
    public bool LogUserInfoPayload { get; set; }

    /// <summary>
    /// Se <c>true</c> la scadenza del cookie di sessione segue quella del token.
    /// </summary>
    public bool CookieLifetimeFollowsToken { get; set; } = true;

    /// <summary>
    /// Prefissi di path per i quali si risponde <c>401</c> anziché con il redirect di challenge,
    /// per le chiamate AJAX lato client (es. <c>/api</c>).
    /// </summary>
    public IList<string> ApiPathPrefixes { get; set; } = new List<string> { "/api" };
}
