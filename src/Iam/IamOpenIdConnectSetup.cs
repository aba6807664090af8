using System.Security.Cryptography;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace dRBACs.Client.Iam;

/// <summary>
/// Configura uno schema OpenID Connect per un provider IAM che parla il profilo
/// spid-oidc-iam: endpoint fissi del provider, validazione regolata dalla modalità
/// configurata, risposte 401/403 per i percorsi API e mapping dei claim delegato
/// a IamClaimsMapper.
/// </summary>
public static class IamOpenIdConnectSetup
{
    // Endpoint del profilo spid-oidc-iam.
    private const string AuthorizePath = "/authorize.html";
    private const string TokenPath = "/younity/api/token_api.php";
    private const string EndSessionPath = "/logout-authorize.html";
    internal const string UserInfoPath = "/younity/api/user_info_api.php";

    public static string UserInfoEndpoint(string authority)
        => Combine(authority, UserInfoPath);

    public static void ConfigureOpenIdConnect(OpenIdConnectOptions oidc, IamAuthenticationOptions iam)
    {
        oidc.Authority = iam.Authority;
        oidc.ClientId = iam.ClientId;
        oidc.ClientSecret = iam.ClientSecret;
        oidc.SignInScheme = CookieAuthenticationDefaults.AuthenticationScheme;
        oidc.ResponseType = OpenIdConnectResponseType.Code;
        oidc.ResponseMode = OpenIdConnectResponseMode.FormPost;
        oidc.UsePkce = true;
        oidc.GetClaimsFromUserInfoEndpoint = false;
        oidc.SaveTokens = true;
        oidc.MapInboundClaims = iam.MapInboundClaims;
        oidc.DisableTelemetry = true;
        oidc.RequireHttpsMetadata = true;
        oidc.BackchannelTimeout = TimeSpan.FromSeconds(30);

        ConfigureProtocolCookie(oidc.NonceCookie);
        ConfigureProtocolCookie(oidc.CorrelationCookie);

        oidc.Scope.Clear();
        foreach (var scope in iam.Scopes.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            oidc.Scope.Add(scope);

        oidc.ProtocolValidator = new CompactNonceProtocolValidator();

        oidc.TokenValidationParameters = new TokenValidationParameters
        {
            NameClaimType = iam.NameClaimType,
            RoleClaimType = iam.RoleClaimType,
            ValidateIssuerSigningKey = true,
            RequireSignedTokens = true,
            ValidAlgorithms = new[] { "RS256" },
        };

        ApplyValidationMode(oidc, iam.ValidationMode);

        // la durata del cookie di sessione segue quella dei token
        if (iam.CookieLifetimeFollowsToken)
            oidc.UseTokenLifetime = true;

        ConfigureApiFriendlyChallenges(oidc, iam);

        oidc.Events.OnTokenValidated = static context =>
            context.HttpContext.RequestServices.GetRequiredService<IamClaimsMapper>().MapAsync(context);
    }

    private static void ApplyValidationMode(OpenIdConnectOptions oidc, IamValidationMode mode)
    {
        // Lo state non è mai richiesto; in modalità Strict il resto della validazione resta completo.
        oidc.ProtocolValidator.RequireState = false;
        if (mode == IamValidationMode.Strict) return;

        oidc.ProtocolValidator.RequireNonce = false;
        // Nonce non richiesto: se l'id_token ne porta uno, deve essere quello emesso da questo
        // client (cookie della richiesta). I claim obbligatori dell'id_token non sono verificati.
        oidc.ProtocolValidator.IdTokenValidator = static (_, _) => { };

        oidc.TokenValidationParameters.ValidateIssuer = false;
        if (mode == IamValidationMode.Discovery) return;

        oidc.Configuration = new OpenIdConnectConfiguration
        {
            AuthorizationEndpoint = Combine(oidc.Authority, AuthorizePath),
            TokenEndpoint = Combine(oidc.Authority, TokenPath),
            EndSessionEndpoint = Combine(oidc.Authority, EndSessionPath),
        };

        // La firma dell'id_token resta verificata con le chiavi pubblicate dal provider.
        oidc.ConfigurationManager = new FixedEndpointsConfigurationManager(oidc);
    }

    private static void ConfigureApiFriendlyChallenges(OpenIdConnectOptions oidc, IamAuthenticationOptions iam)
    {
        var prefixes = iam.ApiPathPrefixes.ToArray();
        if (prefixes.Length == 0) return;

        oidc.Events.OnRedirectToIdentityProvider = context =>
        {
            if (IsApiPath(context.Request, prefixes))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.HandleResponse();
            }

            return Task.CompletedTask;
        };
    }

    /// <summary>Configura il cookie di sessione locale creato dopo il callback OIDC.</summary>
    public static void ConfigureCookie(CookieAuthenticationOptions cookie, IamAuthenticationOptions iam)
    {
        cookie.Cookie.HttpOnly = true;
        cookie.Cookie.SecurePolicy = CookieSecurePolicy.Always;
        cookie.Cookie.SameSite = SameSiteMode.Lax;

        if (!string.IsNullOrWhiteSpace(iam.AccessDeniedPath))
            cookie.AccessDeniedPath = iam.AccessDeniedPath;

        if (iam.CookieLifetimeFollowsToken)
            cookie.SlidingExpiration = false;

        var prefixes = iam.ApiPathPrefixes.ToArray();
        if (prefixes.Length == 0) return;

        cookie.Events.OnRedirectToLogin = context =>
        {
            if (IsApiPath(context.Request, prefixes))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return Task.CompletedTask;
            }

            context.Response.Redirect(context.RedirectUri);
            return Task.CompletedTask;
        };
        cookie.Events.OnRedirectToAccessDenied = context =>
        {
            if (IsApiPath(context.Request, prefixes))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return Task.CompletedTask;
            }

            context.Response.Redirect(context.RedirectUri);
            return Task.CompletedTask;
        };
    }

    private static bool IsApiPath(HttpRequest request, IEnumerable<string> prefixes)
    {
        foreach (var prefix in prefixes)
        {
            if (request.Path.StartsWithSegments(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static void ConfigureProtocolCookie(CookieBuilder cookie)
    {
        cookie.HttpOnly = true;

        // SameSite=None: il callback form_post arriva dal provider, da un'origine diversa.
        cookie.SameSite = SameSiteMode.None;
        cookie.SecurePolicy = CookieSecurePolicy.Always;
        cookie.IsEssential = true;
    }

    private static string Combine(string authority, string path)
        => authority.TrimEnd('/') + path;

    // Endpoint fissi di oidc.Configuration; chiavi di firma dal documento di discovery del
    // provider, letto con il backchannel dello schema e aggiornato come in modalità Discovery.
    private sealed class FixedEndpointsConfigurationManager(OpenIdConnectOptions oidc) : IConfigurationManager<OpenIdConnectConfiguration>
    {
        private readonly Lazy<ConfigurationManager<OpenIdConnectConfiguration>> _discovery = new(() => new(
            Combine(oidc.Authority!, "/.well-known/openid-configuration"), new OpenIdConnectConfigurationRetriever(),
            new HttpDocumentRetriever(oidc.Backchannel) { RequireHttps = oidc.RequireHttpsMetadata }));

        public async Task<OpenIdConnectConfiguration> GetConfigurationAsync(CancellationToken cancel)
        {
            var configuration = await _discovery.Value.GetConfigurationAsync(cancel).ConfigureAwait(false);
            configuration.AuthorizationEndpoint = oidc.Configuration!.AuthorizationEndpoint;
            configuration.TokenEndpoint = oidc.Configuration.TokenEndpoint;
            configuration.EndSessionEndpoint = oidc.Configuration.EndSessionEndpoint;
            return configuration;
        }

        public void RequestRefresh() => _discovery.Value.RequestRefresh();
    }

    // Nonce casuali da 32 byte senza il timestamp iniziale atteso dal validator
    // di default: basta l'unicità.
    internal sealed class CompactNonceProtocolValidator : OpenIdConnectProtocolValidator
    {
        public CompactNonceProtocolValidator() => RequireTimeStampInNonce = false;

        public override string GenerateNonce()
        {
            var bytes = new byte[32];
            using (var generator = RandomNumberGenerator.Create())
                generator.GetBytes(bytes);

            return Base64UrlEncoder.Encode(bytes);
        }
    }
}
