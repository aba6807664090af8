using System.Security.Claims;
using dRBACs.Client.Iam.EmployeeDirectory;
using dRBACs.Client.Security;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace dRBACs.Client.Iam;

/// <summary>
/// Orchestra la risoluzione del principal post-login: chiama lo userinfo con l'access token,
/// arricchisce l'identity con i claim standard, risolve l'utente in rubrica e invoca gli
/// augmenter registrati. Se lo userinfo manca ma l'id_token porta il codice fiscale, il login
/// prosegue con i soli dati del token.
/// </summary>
public class IamClaimsMapper
{
    private readonly IIamUserInfoClient _userInfoClient;
    private readonly IEnumerable<IIamClaimsAugmenter> _augmenters;
    private readonly IamAuthenticationOptions _options;
    private readonly ILogger<IamClaimsMapper> _logger;
    private readonly IEmployeeDirectoryResolver? _employeeDirectory;

    public IamClaimsMapper(IIamUserInfoClient userInfoClient, IEnumerable<IIamClaimsAugmenter> augmenters, IOptions<IamAuthenticationOptions> options, ILogger<IamClaimsMapper> logger, IEmployeeDirectoryResolver? employeeDirectory = null)
    {
        _userInfoClient = userInfoClient;
        _augmenters = augmenters;
        _options = options.Value;
        _logger = logger;
        _employeeDirectory = employeeDirectory;
    }

    /// <summary>Callback di <c>OnTokenValidated</c>: arricchisce le claim del principal.</summary>
    public async Task MapAsync(TokenValidatedContext context)
    {
        // Userinfo cannot be called without an access token, so the login fails even when the
        // id_token carries a fiscal code.
        var accessToken = context.TokenEndpointResponse?.AccessToken;
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            context.Fail("L'IAM non ha restituito un access token: impossibile leggere lo userinfo.");
            return;
        }

        if (context.Principal?.Identity is not ClaimsIdentity identity)
        {
            context.Fail("Identity assente al termine della validazione del token.");
            return;
        }

        // Lo scarto avviene prima di aggiungere qualunque claim: tutto ciò che arriverà a
        // IsInRole sarà stato emesso da questa applicazione.
        if (!DiscardIdentityProviderRoles(identity))
        {
            context.Fail("Impossibile scartare i claim di ruolo emessi dall'IdP: login interrotto.");
            return;
        }

        // Aborting the request cancels the userinfo, directory and augmenter calls.
        var ct = context.HttpContext.RequestAborted;

        // Il codice fiscale dell'id_token fa da riserva se lo userinfo non è disponibile e da
        // controllo di coerenza con quello dello userinfo.
        var tokenFiscalCode = FiscalCodeClaims.Resolve(context.Principal);

        var rawUserInfo = await _userInfoClient.GetRawUserInfoAsync(accessToken, ct).ConfigureAwait(false);

        // The login fails only when both sources are missing. Userinfo without a fiscal code still
        // proceeds, with the warning below.
        if (rawUserInfo is null && tokenFiscalCode is null)
        {
            context.Fail("Userinfo IAM non disponibile e nessun codice fiscale nell'id_token: login interrotto.");
            return;
        }

        if (rawUserInfo is null)
        {
            _logger.LogWarning(
                "Userinfo IAM non disponibile: si prosegue con il codice fiscale dell'id_token. I claim di profilo (email, PEC, indirizzo, recapiti) non saranno popolati.");
        }
        else if (_options.LogUserInfoPayload)
        {
            _logger.LogDebug("Payload userinfo IAM: {Payload}", rawUserInfo);
        }

        // Parse is called even when the payload is null. On a parse error the partial profile is
        // still used and the error is only logged.
        var profile = IamUserProfile.Parse(rawUserInfo, out var parseError);
        if (parseError is not null)
        {
            _logger.LogWarning("Userinfo IAM interpretato solo in parte: {Error}", parseError);
        }

        // The userinfo fiscal code prevails over the id_token one. A mismatch is logged but never
        // rejected.
        var fiscalCode = profile.FiscalCode ?? tokenFiscalCode;
        if (fiscalCode is null)
        {
            _logger.LogWarning("Né lo userinfo IAM né l'id_token contengono un codice fiscale: i ruoli RBAC non potranno essere risolti per questo utente.");
        }
        else if (profile.FiscalCode is not null && tokenFiscalCode is not null
                                               && !string.Equals(profile.FiscalCode, tokenFiscalCode, StringComparison.Ordinal))
        {
            _logger.LogWarning("Il codice fiscale dello userinfo IAM non coincide con quello dell'id_token: si usa quello dello userinfo.");
        }

        // Duplicates are detected by the exact type and value pair.
        foreach (var claim in IamClaimsFactory.BuildClaims(profile))
        {
            // Evita claim duplicati sul principal.
            if (!identity.HasClaim(claim.Type, claim.Value))
            {
                identity.AddClaim(claim);
            }
        }

        // BuildClaims takes SerialNumber only from the profile. Without this step, the id_token
        // fallback would leave the principal with no fiscal code.
        if (fiscalCode is not null &&
            !identity.HasClaim(ClaimTypes.SerialNumber, fiscalCode))
        {
            identity.AddClaim(new Claim(ClaimTypes.SerialNumber, fiscalCode));
        }

        // La rubrica è risolta una sola volta e passata agli augmenter.
        var employee = await ResolveEmployeeAsync(identity, fiscalCode, accessToken, ct).ConfigureAwait(false);

        // Augmenters share one context and run in registration order. An exception is logged and
        // the remaining augmenters still run, so one failing augmenter never stops the login.
        if (_augmenters.Any())
        {
            var augmentationContext = new IamClaimsAugmentationContext(identity, fiscalCode, employee);
            foreach (var augmenter in _augmenters)
            {
                try
                {
                    await augmenter.AugmentAsync(augmentationContext, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "L'augmenter {Augmenter} ha sollevato un'eccezione.", augmenter.GetType().FullName);
                }
            }
        }
    }

    /// <summary>
    /// Risolve in rubrica l'utente autenticato dal suo codice fiscale e, se trovato, ne aggiunge
    /// lo username come claim del tipo configurato in rubrica. Restituisce <c>null</c> se la rubrica
    /// è disattivata o non registrata, o se il codice fiscale manca.
    /// </summary>
    private async Task<EmployeeDto?> ResolveEmployeeAsync(
        ClaimsIdentity identity, string? fiscalCode, string accessToken, CancellationToken ct)
    {
        // Returns null without calling the directory when it is unregistered or disabled.
        if (_employeeDirectory is null || !_options.EmployeeDirectory.Enabled)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(fiscalCode))
        {
            return null;
        }

        var result = await _employeeDirectory.ResolveAsync(fiscalCode, accessToken, ct).ConfigureAwait(false);

        // The username is trimmed before the duplicate check. A blank or missing username adds no
        // claim, but the result is still returned.
        var externalUsername = result?.Username?.Trim();
        var usernameClaimType = _options.EmployeeDirectory.UsernameClaimType;
        if (!string.IsNullOrWhiteSpace(externalUsername) &&
            !identity.HasClaim(usernameClaimType, externalUsername))
        {
            identity.AddClaim(new Claim(usernameClaimType, externalUsername));
        }

        return result;
    }

    /// <summary>
    /// Scarta i claim di ruolo emessi dall'IdP, perché i ruoli di questa applicazione li decide il
    /// servizio applicativo RBAC. Pilotato da <see cref="IamAuthenticationOptions.IgnoreIdentityProviderRoles"/>
    /// e attivo solo con <see cref="IamAuthenticationOptions.UseRbacRoles"/>. Restituisce <c>false</c>
    /// se dopo la rimozione resta qualche claim di ruolo.
    /// </summary>
    private bool DiscardIdentityProviderRoles(ClaimsIdentity identity)
    {
        // Roles are discarded only when both flags are true.
        if (!_options.IgnoreIdentityProviderRoles || !_options.UseRbacRoles)
        {
            // Senza RBAC i ruoli dell'IdP restano l'unica fonte di ruolo: si conservano.
            return true;
        }

        // Si considerano il RoleClaimType dell'identità e le varianti well-known.
        var roleClaims = identity.Claims.Where(c => RoleClaimTypes.IsRoleClaim(identity, c.Type)).ToList();
        if (roleClaims.Count == 0)
        {
            return true;
        }

        // The result of TryRemoveClaim is ignored here. The recheck below is what detects claims
        // left in place, for example claims owned by another identity.
        foreach (var claim in roleClaims)
        {
            identity.TryRemoveClaim(claim);
        }

        // Uno scarto incompleto lascerebbe un ruolo dell'IdP nel principal: in tal caso il login si interrompe.
        var residui = identity.Claims.Where(c => RoleClaimTypes.IsRoleClaim(identity, c.Type)).ToList();
        if (residui.Count > 0)
        {
            _logger.LogError(
                "Scarto dei ruoli IdP incompleto: {Count} claim non rimossi [{Roles}].",
                residui.Count,
                string.Join(", ", residui.Select(c => $"{c.Type}='{c.Value}'")));
            return false;
        }

        _logger.LogInformation(
            "Scartati {Count} claim di ruolo emessi dall'IdP: [{Roles}]. I ruoli di questa applicazione li decide il servizio RBAC.",
            roleClaims.Count,
            string.Join(", ", roleClaims.Select(c => $"{c.Type}='{c.Value}'")));
        return true;
    }
}
