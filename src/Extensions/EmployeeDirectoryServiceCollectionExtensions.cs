using dRBACs.Client.Iam;
using dRBACs.Client.Iam.EmployeeDirectory;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace dRBACs.Client.Extensions;

public static class EmployeeDirectoryServiceCollectionExtensions
{
    /// <summary>
    /// Registra il solo flusso anagrafica dipendenti, senza OpenID Connect e senza RBAC:
    /// per un'applicazione il cui username non viene dal token di identità ma si
    /// ricava dal codice fiscale chiamando il servizio dell'anagrafica. Aggiunge il
    /// claim dello username con IClaimsTransformation.
    /// </summary>
    public static IServiceCollection AddIamEmployeeDirectory(
        this IServiceCollection services,
        IConfiguration configuration,
        Action<EmployeeDirectoryOptions>? configure = null)
    {
        // The whole section is bound first. The optional delegate is registered after it, so it
        // runs later and its EmployeeDirectory settings override the configured values.
        services.Configure<IamAuthenticationOptions>(configuration.GetSection(IamAuthenticationOptions.SectionName));
        if (configure is not null)
        {
            services.Configure<IamAuthenticationOptions>(o => configure(o.EmployeeDirectory));
        }

        services.AddEmployeeDirectoryCore();
        // Registered only in this entry point: AddIamAuthentication calls AddEmployeeDirectoryCore
        // but adds no username transformation.
        services.AddScoped<IClaimsTransformation, EmployeeUsernameClaimsTransformation>();

        return services;
    }

    /// <summary>
    /// Registrazioni condivise fra questo entry point e il ramo anagrafica di
    /// <c>AddIamAuthentication</c>: client tipizzato con base address configurata,
    /// fornitore del token in singleton con il suo HttpClient dedicato, resolver
    /// scoped, cache di processo e accesso al contesto HTTP.
    /// </summary>
    internal static IServiceCollection AddEmployeeDirectoryCore(this IServiceCollection services)
    {
        services.AddHttpClient<IEmployeeDirectoryClient, EmployeeDirectoryClient>((provider, client) =>
        {
            var directory = provider.GetRequiredService<IOptions<IamAuthenticationOptions>>().Value.EmployeeDirectory;
            // This runs each time the factory builds the typed client, not at registration, so a
            // blank BaseUrl fails on first use rather than at startup.
            if (string.IsNullOrWhiteSpace(directory.BaseUrl))
            {
                throw new InvalidOperationException(
                    "Iam:EmployeeDirectory:BaseUrl è vuoto: l'anagrafica dipendenti non ha " +
                    "un indirizzo a cui rivolgersi.");
            }
            client.BaseAddress = new Uri(directory.BaseUrl);
        });

        // The token request uses its own named client with no BaseAddress, so AuthTokenUrl is used
        // as written and the directory client's settings don't apply to it.
        services.AddHttpClient(EmployeeDirectoryTokenProvider.HttpClientName);
        services.AddSingleton<IEmployeeDirectoryTokenProvider, EmployeeDirectoryTokenProvider>();

        services.AddScoped<IEmployeeDirectoryResolver, EmployeeDirectoryResolver>();
        services.AddMemoryCache();
        services.AddHttpContextAccessor();

        return services;
    }
}
