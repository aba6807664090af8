using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using dRBACs.Client.Extensions;
using dRBACs.Client.Iam.EmployeeDirectory;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace dRBACs.Client.Tests;

/// <summary>AddIamEmployeeDirectory contro l'anagrafica di prova (Mario Rossi: una posizione cessata e una attiva).</summary>
public class EmployeeDirectoryTests : WithStubs
{
    private static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);
    private const string Past = "1700000000";
    private const string Future = "1900000000";
    private static ServiceProvider Services(HttpMessageHandler handler, IConfiguration? configuration = null)
    {
        var services = new ServiceCollection().AddLogging();
        services.AddIamEmployeeDirectory(configuration ?? TestServers.Settings());
        services.RouteTo(handler);
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task Without_OpenID_Connect_a_request_gets_the_username_from_the_directory()
    {
        using var provider = Services(TestServers.Forwarding(Stubs));
        using var scope = provider.CreateScope();
        var principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("cf", Rossi.ToLowerInvariant()) }, "test"));

        var result = await scope.ServiceProvider.GetRequiredService<IClaimsTransformation>().TransformAsync(principal);

        Assert.Equal("mario.rossi", result.FindFirst("preferred_username")?.Value);
    }

    [Fact]
    public async Task The_resolver_caches_a_position_and_backs_off_after_a_failure()
    {
        var working = TestServers.Forwarding(Stubs);
        using (var provider = Services(working))
        {
            var resolver = provider.CreateScope().ServiceProvider.GetRequiredService<IEmployeeDirectoryResolver>();
            await resolver.ResolveAsync(Rossi, null, default);
            Assert.Equal("mario.rossi", (await resolver.ResolveAsync(Rossi, null, default))?.Username);
            Assert.Equal(1, working.Count("/api/dipendenti/"));
        }

        var failing = new FakeHandler(_ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.BadGateway)));
        using (var provider = Services(failing))
        {
            var resolver = provider.CreateScope().ServiceProvider.GetRequiredService<IEmployeeDirectoryResolver>();
            Assert.Null(await resolver.ResolveAsync(Rossi, null, default));
            Assert.Null(await resolver.ResolveAsync(Rossi, null, default));
            Assert.Equal(1, failing.Count("/api/dipendenti/"));
        }
    }

    [Fact]
    public async Task The_service_token_is_reused_until_the_expiry_margin()
    {
        var lifetime = TimeSpan.FromSeconds(30);
        var handler = new FakeHandler(_ => Task.FromResult(new HttpResponseMessage
        {
            Content = JsonContent.Create(new { token = Guid.NewGuid().ToString("N"), expires_at = DateTimeOffset.UtcNow.Add(lifetime) }),
        }));
        using var provider = Services(handler, TestServers.Settings(("Iam:EmployeeDirectory:TokenExpiryMarginSeconds", "60")));
        var tokens = provider.GetRequiredService<IEmployeeDirectoryTokenProvider>();

        var withinMargin = await tokens.GetAuthorizationAsync(default);
        lifetime = TimeSpan.FromMinutes(10);
        var renewed = await tokens.GetAuthorizationAsync(default);
        var reused = await tokens.GetAuthorizationAsync(default);

        Assert.Equal(2, handler.Requests.Count);
        Assert.NotEqual(withinMargin!.Parameter, renewed!.Parameter);
        Assert.Equal(renewed.ToString(), reused!.ToString());
        Assert.Equal("Bearer", reused.Scheme);
        var basic = handler.Requests[0].Headers.Authorization!;
        Assert.Equal(HttpMethod.Post, handler.Requests[0].Method);
        Assert.Equal("Basic", basic.Scheme);
        Assert.Equal("directory-client:directory-secret", Encoding.UTF8.GetString(Convert.FromBase64String(basic.Parameter!)));
    }

    private static EmployeeDto Position(string? username, string? state = null, string? expiry = null, string? fiscalCode = null)
        => new() { Username = username, Stato = state, DataScadenza = expiry, CodiceFiscale = fiscalCode };

    private static string? Pick(params EmployeeDto[] positions) => EmployeeSelection.PickCurrent(positions, Rossi, Now)?.Username;

    [Fact]
    public void Selection_prefers_active_and_current_then_current_then_the_first()
    {
        Assert.Equal("active", Pick(Position("expired", "Attivo", Past), Position("current"), Position("active", " attivo ", Future)));
        Assert.Equal("current", Pick(Position("expired", "Attivo", Past), Position("current", "Cessato")));
        Assert.Equal("first", Pick(Position("first", "Cessato", Past), Position("second", "Attivo", Past)));
    }

    [Fact]
    public void Selection_keeps_positions_of_the_fiscal_code_or_without_one_and_with_a_username()
    {
        Assert.Equal("unnamed", Pick(Position(null, "Attivo"), Position("other", "Attivo", fiscalCode: "BNCLRA85M41F205X"), Position("unnamed", "Attivo")));
        Assert.Equal("mine", Pick(Position("mine", fiscalCode: " rssmra80a01h501u ")));
        Assert.Null(Pick(Position("other", "Attivo", fiscalCode: "BNCLRA85M41F205X")));
    }
}
