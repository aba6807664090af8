// Sostituto dell'anagrafica dipendenti: una rotta del token di servizio (credenziali Basic delle
// impostazioni EmployeeDirectory -> token, expires_at, token_type) e api/dipendenti/{cf}, che
// restituisce le posizioni di data/employees.json per quel codice fiscale solo con un token valido
// e, se impostata, con la chiave API.
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.IdentityModel.Tokens;

namespace Stubs;

public static class EmployeeDirectoryStub
{
    public static void Map(IEndpointRouteBuilder routes, IConfiguration settings, string dataFile)
    {
        var expectedBasic = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{settings["ClientId"]}:{settings["ClientSecret"]}"));
        var apiKeyHeader = settings["ApiKeyHeader"] ?? "X-Api-Key";
        var apiKey = settings["ApiKey"];
        var lifetime = TimeSpan.FromSeconds(settings.GetValue("TokenLifetimeSeconds", 600));
        var employees = JsonNode.Parse(File.ReadAllText(dataFile))!.AsArray();
        var tokens = new ConcurrentDictionary<string, DateTimeOffset>();

        routes.MapPost("/auth/token", (HttpRequest request) =>
        {
            if (!AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var header)
                || header.Scheme != "Basic" || header.Parameter != expectedBasic)
                return Results.Unauthorized();

            var token = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
            var expiresAt = DateTimeOffset.UtcNow.Add(lifetime);
            tokens[token] = expiresAt;
            return Results.Json(new { token, expires_at = expiresAt, token_type = "Bearer" });
        });

        routes.MapGet("/api/dipendenti/{cf}", (string cf, HttpRequest request) =>
        {
            if (!AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var header)
                || header.Scheme != "Bearer" || header.Parameter is null
                || !tokens.TryGetValue(header.Parameter, out var expiresAt) || expiresAt < DateTimeOffset.UtcNow)
                return Results.Unauthorized();
            if (!string.IsNullOrEmpty(apiKey) && request.Headers[apiKeyHeader] != apiKey)
                return Results.Unauthorized();

            return Results.Json(employees
                .Where(e => string.Equals((string?)e!["CODICE_FISCALE"], cf, StringComparison.OrdinalIgnoreCase))
                .Select(e => e!.DeepClone())
                .ToList());
        });
    }
}
