using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using dRBACs.Client.Extensions;
using dRBACs.Client.Iam;
using dRBACs.Client.Security;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Stubs;

namespace dRBACs.Client.Tests;

/// <summary>Registra le richieste e le passa a una funzione: i servizi di stubs/ o una risposta del test.</summary>
internal sealed class FakeHandler(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = new();

    public int Count(string pathPart) => Requests.Count(r => r.RequestUri!.AbsolutePath.Contains(pathPart));

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        lock (Requests) Requests.Add(request);
        return answer(request);
    }
}

/// <summary>
/// I servizi esterni (IAM, RBAC, anagrafica) sono gli stand-in di stubs/, in memoria su
/// https://stubs.test; l'applicazione sotto prova li raggiunge con i suoi HttpClient.
/// </summary>
internal static class TestServers
{
    public static async Task<WebApplication> StartStubsAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Iam:ClientId"] = "app",
            ["Iam:ClientSecret"] = "app-secret",
            ["EmployeeDirectory:ClientId"] = "directory-client",
            ["EmployeeDirectory:ClientSecret"] = "directory-secret",
            ["EmployeeDirectory:ApiKey"] = "directory-key",
        });
        var stubs = builder.Build();
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        IamStub.Map(stubs, stubs.Configuration.GetSection("Iam"), Path.Combine(data, "iam-users.json"));
        RbacStub.Map(stubs.MapGroup("/rbac"), Path.Combine(data, "rbac.json"));
        EmployeeDirectoryStub.Map(stubs.MapGroup("/anagrafica"), stubs.Configuration.GetSection("EmployeeDirectory"), Path.Combine(data, "employees.json"));
        await stubs.StartAsync();
        return stubs;
    }

    /// <summary>La configurazione di un'applicazione ospite che punta agli stand-in.</summary>
    public static IConfiguration Settings(params (string Key, string? Value)[] overrides)
    {
        var settings = new Dictionary<string, string?>
        {
            ["Iam:Authority"] = "https://stubs.test",
            ["Iam:ClientId"] = "app",
            ["Iam:ClientSecret"] = "app-secret",
            ["Iam:AccessDeniedPath"] = "/accesso-negato",
            ["Iam:EmployeeDirectory:Enabled"] = "true",
            ["Iam:EmployeeDirectory:BaseUrl"] = "https://stubs.test/anagrafica/",
            ["Iam:EmployeeDirectory:AuthTokenUrl"] = "https://stubs.test/anagrafica/auth/token",
            ["Iam:EmployeeDirectory:AuthClientId"] = "directory-client",
            ["Iam:EmployeeDirectory:AuthClientSecret"] = "directory-secret",
            ["Iam:EmployeeDirectory:ApiKey"] = "directory-key",
            ["Rbac:BaseUrl"] = "https://stubs.test/rbac/",
        };
        foreach (var (key, value) in overrides)
            settings[key] = value;
        return new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
    }

    /// <summary>Tutti gli HttpClient della factory escono dal gestore dato.</summary>
    public static IServiceCollection RouteTo(this IServiceCollection services, HttpMessageHandler handler)
        => services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => handler));

    public static FakeHandler Forwarding(WebApplication stubs)
    {
        var invoker = new HttpMessageInvoker(stubs.GetTestServer().CreateHandler());
        return new FakeHandler(request => invoker.SendAsync(request, CancellationToken.None));
    }

    /// <summary>
    /// Un'applicazione ospite come l'esempio: AddIamAuthentication con anagrafica e RBAC, una
    /// risorsa che descrive l'utente e una riservata al ruolo Administrator, sotto / e sotto /api.
    /// </summary>
    public static async Task<WebApplication> StartAppAsync(WebApplication stubs, string mode = "Strict", Action<IIamAuthenticationBuilder>? configure = null)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        var iam = builder.Services.AddIamAuthentication(Settings(("Iam:ValidationMode", mode)));
        configure?.Invoke(iam);
        builder.Services.AddAuthorization();
        var outgoing = Forwarding(stubs);
        builder.Services.AddSingleton(outgoing).RouteTo(outgoing);
        builder.Services.Configure<OpenIdConnectOptions>("oidc", o => o.BackchannelHttpHandler = outgoing);

        var app = builder.Build();
        app.UseAuthentication();
        app.UseAuthorization();
        foreach (var prefix in new[] { "", "/api" })
        {
            app.MapGet(prefix + "/me", (HttpContext http, IUserContext user) => new UserView(
                user.CodiceFiscale, user.Email, user.IsAdmin, user.IsKeeper, http.User.IsInRole("Administrator"),
                http.User.Claims.Select(c => $"{c.Type}={c.Value}").ToList())).RequireAuthorization();
            app.MapGet(prefix + "/admin", () => "admin").RequireAuthorization(p => p.RequireRole("Administrator"));
        }
        await app.StartAsync();
        app.GetTestServer().BaseAddress = new Uri("https://app.test/");
        return app;
    }
}

internal sealed record UserView(string? CodiceFiscale, string? Email, bool IsAdmin, bool IsKeeper, bool InAdministratorRole, List<string> Claims);

/// <summary>Un browser minimo: segue a mano i passi del login e tiene i cookie.</summary>
internal sealed class Browser(WebApplication app, WebApplication stubs)
{
    /// <summary>Le richieste dell'applicazione verso gli stand-in, backchannel OIDC compreso.</summary>
    public FakeHandler Outgoing => app.Services.GetRequiredService<FakeHandler>();

    private readonly CookieContainer _jar = new();
    private readonly HttpClient _app = app.GetTestServer().CreateClient();
    private readonly HttpClient _stubs = stubs.GetTestServer().CreateClient();

    public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, IDictionary<string, string>? form = null)
    {
        var uri = new Uri(new Uri("https://app.test/"), url);
        using var request = new HttpRequestMessage(method, uri);
        if (form is not null)
            request.Content = new FormUrlEncodedContent(form);
        var cookies = _jar.GetCookieHeader(uri);
        if (cookies.Length > 0)
            request.Headers.Add("Cookie", cookies);

        var response = await (uri.Host == "app.test" ? _app : _stubs).SendAsync(request);
        if (response.Headers.TryGetValues("Set-Cookie", out var setCookies))
            foreach (var setCookie in setCookies)
                _jar.SetCookies(uri, setCookie);
        return response;
    }

    public Task<HttpResponseMessage> GetAsync(string url) => SendAsync(HttpMethod.Get, url);

    /// <summary>Login dal modulo dell'IAM di prova; restituisce la risposta del callback.</summary>
    public async Task<HttpResponseMessage> LoginAsync(string user)
    {
        var challenge = await GetAsync("/me");
        var page = await (await GetAsync(challenge.Headers.Location!.ToString())).Content.ReadAsStringAsync();
        var choice = HiddenFields(page);
        choice["user"] = user;
        var post = await (await SendAsync(HttpMethod.Post, "https://stubs.test/authorize.html", choice)).Content.ReadAsStringAsync();
        var action = WebUtility.HtmlDecode(Regex.Match(post, "action=\"([^\"]*)\"").Groups[1].Value);
        return await SendAsync(HttpMethod.Post, action, HiddenFields(post));
    }

    public async Task<UserView> MeAsync()
        => (await (await GetAsync("/me")).Content.ReadFromJsonAsync<UserView>())!;

    private static Dictionary<string, string> HiddenFields(string html)
        => Regex.Matches(html, "type=\"hidden\" name=\"([^\"]*)\" value=\"([^\"]*)\"")
            .ToDictionary(m => WebUtility.HtmlDecode(m.Groups[1].Value), m => WebUtility.HtmlDecode(m.Groups[2].Value));
}

/// <summary>Una classe di test i cui test hanno ciascuno i propri stand-in.</summary>
public abstract class WithStubs : IAsyncLifetime
{
    protected const string Rossi = "RSSMRA80A01H501U";

    protected WebApplication Stubs { get; private set; } = null!;

    public async Task InitializeAsync() => Stubs = await TestServers.StartStubsAsync();

    public async Task DisposeAsync() => await Stubs.DisposeAsync();
}
