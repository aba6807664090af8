using dRBACs.Client.Configuration;
using dRBACs.Client.Security;
using dRBACs.Client.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace dRBACs.Client.Extensions;

public static class RbacServiceCollectionExtensions
{
    /// <summary>
    /// Registra il client verso Dependable RBACs (sezione <c>Rbac</c>) e la claims transformation
    /// che aggiunge a ogni richiesta ruoli e permission del codice fiscale dell'utente. Le cache
    /// sono singleton, così che l'invalidazione fatta da <see cref="RbacClient"/> dopo una
    /// modifica raggiunga le transformation.
    /// </summary>
    public static IServiceCollection AddRbacClient(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<RbacOptions>(configuration.GetSection(RbacOptions.SectionName));

        services.AddHttpClient<IRbacClient, RbacClient>((provider, client) =>
        {
            var baseUrl = provider.GetRequiredService<IOptions<RbacOptions>>().Value.BaseUrl;
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new InvalidOperationException(
                    "Rbac:BaseUrl è vuoto: il client RBAC non ha un indirizzo a cui rivolgersi.");
            }
            client.BaseAddress = new Uri(baseUrl);
        });

        services.AddSingleton<IRbacRoleCache, RbacRoleCache>();
        services.AddSingleton<IRbacPermissionCache, RbacPermissionCache>();
        services.AddScoped<RemoteRolesClaimsTransformation>();
        services.AddScoped<RemotePermissionsClaimsTransformation>();
        services.AddScoped<IClaimsTransformation, RbacClaimsTransformation>();
        services.AddMemoryCache();
        services.AddHttpContextAccessor();

        return services;
    }
}
