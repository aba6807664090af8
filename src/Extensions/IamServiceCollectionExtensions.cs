/*
 * Registers sign-in through an identity provider. The cookie scheme is the default, and the OpenID
 * Connect scheme handles challenges. It also registers the userinfo client, the claim mapper and
 * the user context, and adds the employee directory services and the RBAC client only when their
 * options say so. Options are read once into a local instance so the scheme setup can use them
 * during registration, then copied into the options system by a delegate. The returned builder
 * lets a caller chain claims augmenters.
 */
using dRBACs.Client.Iam;
using dRBACs.Client.Security;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace dRBACs.Client.Extensions;

public static class IamServiceCollectionExtensions
{
    /// <summary>
    /// Registra il login con l'identity provider: schemi Cookies + OpenIdConnect, client
    /// userinfo, mapper dei claim, ramo anagrafica dipendenti e ruoli RBAC se abilitati.
    /// Il builder restituito permette di aggiungere un augmenter applicativo.
    /// </summary>
    public static IIamAuthenticationBuilder AddIamAuthentication(
        this IServiceCollection services,
        IConfiguration configuration,
        Action<IamAuthenticationOptions>? configure = null)
    {
        // This instance is a snapshot built from configuration first and then from the configure
        // delegate, so the delegate overrides any bound value.
        var options = new IamAuthenticationOptions();
        configuration.GetSection(IamAuthenticationOptions.SectionName).Bind(options);
        configure?.Invoke(options);

        // The options system gets its values only from this copy, not by binding the section
        // itself. Code that reads IOptions therefore sees the same values used to set up the
        // schemes below.
        services.Configure<IamAuthenticationOptions>(o => CopyTo(options, o));

        var authentication = services
            .AddAuthentication(auth =>
            {
                auth.DefaultScheme = CookieAuthenticationDefaults.AuthenticationScheme;
                // Requests that need sign-in are sent to the OpenID Connect scheme registered
                // under this same name.
                auth.DefaultChallengeScheme = options.ChallengeScheme;
            })
            .AddCookie(CookieAuthenticationDefaults.AuthenticationScheme, cookie =>
                IamOpenIdConnectSetup.ConfigureCookie(cookie, options))
            .AddOpenIdConnect(options.ChallengeScheme, oidc =>
                IamOpenIdConnectSetup.ConfigureOpenIdConnect(oidc, options));

        services.AddHttpClient<IIamUserInfoClient, IamUserInfoClient>();
        services.AddScoped<IamClaimsMapper>();
        services.AddScoped<IUserContext, UserContext>();
        services.AddHttpContextAccessor();

        if (options.EmployeeDirectory.Enabled)
        {
            // Only the shared directory services are added here. The username claims
            // transformation is registered by AddIamEmployeeDirectory.
            services.AddEmployeeDirectoryCore();
        }

        if (options.UseRbacRoles)
        {
            services.AddRbacClient(configuration);
        }

        return new IamAuthenticationBuilder(services, authentication);
    }

    /// <summary>
    /// Copia campo per campo le opzioni già lette e configurate nell'istanza gestita
    /// dal sistema delle opzioni, così che entrambe abbiano gli stessi valori.
    /// </summary>
    private static void CopyTo(IamAuthenticationOptions source, IamAuthenticationOptions target)
    {
        // Every property must be listed here. A property added to IamAuthenticationOptions but not
        // copied keeps its default in the options system, while the schemes use the configured
        // value.
        target.Authority = source.Authority;
        target.ClientId = source.ClientId;
        target.ClientSecret = source.ClientSecret;
        target.Scopes = source.Scopes;
        target.ValidationMode = source.ValidationMode;
        target.ChallengeScheme = source.ChallengeScheme;
        target.MapInboundClaims = source.MapInboundClaims;
        target.NameClaimType = source.NameClaimType;
        target.RoleClaimType = source.RoleClaimType;
        target.IgnoreIdentityProviderRoles = source.IgnoreIdentityProviderRoles;
        target.ApiPathPrefixes = source.ApiPathPrefixes;
        target.AccessDeniedPath = source.AccessDeniedPath;
        target.UseRbacRoles = source.UseRbacRoles;
        target.EmployeeDirectory = source.EmployeeDirectory;
        target.CookieLifetimeFollowsToken = source.CookieLifetimeFollowsToken;
        target.LogUserInfoPayload = source.LogUserInfoPayload;
    }

    private sealed class IamAuthenticationBuilder : IIamAuthenticationBuilder
    {
        public IamAuthenticationBuilder(IServiceCollection services, AuthenticationBuilder authentication)
        {
            Services = services;
            Authentication = authentication;
        }

        public IServiceCollection Services { get; }
        public AuthenticationBuilder Authentication { get; }

        public IIamAuthenticationBuilder WithClaimsAugmenter<TAugmenter>() where TAugmenter : class, IIamClaimsAugmenter
        {
            // AddScoped appends rather than replaces, so each call adds one more
            // IIamClaimsAugmenter registration.
            Services.AddScoped<IIamClaimsAugmenter, TAugmenter>();
            return this;
        }
    }
}
