using System.Net;
using System.Security.Claims;
using dRBACs.Client.Extensions;
using dRBACs.Client.Security;
using dRBACs.Client.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;

namespace dRBACs.Client.Tests;

/// <summary>AddRbacClient contro il Dependable RBACs di prova (Mario Rossi: Administrator).</summary>
public class RbacTests : WithStubs
{
    private static ServiceProvider Services(HttpMessageHandler handler)
    {
        var services = new ServiceCollection().AddLogging();
        services.AddRbacClient(TestServers.Settings());
        services.RouteTo(handler);
        return services.BuildServiceProvider();
    }

    /// <summary>Una richiesta: un nuovo scope, come fa ASP.NET Core.</summary>
    private static async Task<ClaimsPrincipal> RequestAsync(IServiceProvider provider, ClaimsPrincipal principal)
    {
        using var scope = provider.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IClaimsTransformation>().TransformAsync(principal);
    }

    private static ClaimsPrincipal User(string roleClaimType = "role")
        => new(new ClaimsIdentity(new[] { new Claim("cf", Rossi) }, "test", "name", roleClaimType));

    [Fact]
    public async Task Administration_lists_and_changes_roles_and_permissions()
    {
        using var provider = Services(TestServers.Forwarding(Stubs));
        var rbac = provider.GetRequiredService<IRbacClient>();

        Assert.Equal(new[] { "Administrator", "Vigilante" }, (await rbac.GetAllRolesAsync()).Value!.Select(r => r.Name));
        Assert.True((await rbac.AddRoleToUserAsync(Rossi, "2")).IsSuccess);
        Assert.True((await rbac.RemoveRoleFromUserAsync(Rossi, "1")).IsSuccess);
        Assert.True((await rbac.ReplaceUserPermissionsAsync(Rossi, new[] { "pratiche:lettura", "turni:modifica" })).IsSuccess);
        Assert.True((await rbac.AddPermissionToUserAsync(Rossi, "turni:lettura")).IsSuccess);
        Assert.True((await rbac.RemovePermissionFromUserAsync(Rossi, "pratiche:lettura")).IsSuccess);
        Assert.Equal(404, (await rbac.AddRoleToUserAsync(Rossi, "99")).StatusCode);

        var rossi = (await rbac.GetAllUserRolesAsync()).Value!.Single(u => u.FiscalCode == Rossi);
        Assert.Equal(new[] { "2" }, rossi.RoleIds);
        Assert.Equal(new[] { "turni:modifica", "turni:lettura" }, rossi.Permissions);
    }

    [Fact]
    public async Task A_successful_change_invalidates_that_fiscal_codes_cache()
    {
        using var provider = Services(TestServers.Forwarding(Stubs));
        var rbac = provider.GetRequiredService<IRbacClient>();
        var before = await RequestAsync(provider, User());
        Assert.False(before.IsInRole("Vigilante"));

        await rbac.AddRoleToUserAsync(Rossi, "2");
        await rbac.AddPermissionToUserAsync(Rossi, "turni:modifica");

        var after = await RequestAsync(provider, User());
        Assert.True(after.IsInRole("Vigilante"));
        Assert.True(PermissionClaims.Has(after, "TURNI:MODIFICA"));
    }

    [Fact]
    public async Task Roles_are_emitted_once_on_every_role_type_across_passes()
    {
        using var provider = Services(TestServers.Forwarding(Stubs));

        var twice = await RequestAsync(provider, await RequestAsync(provider, User("ruolo")));

        Assert.True(twice.IsInRole("Administrator"));
        foreach (var type in new[] { "ruolo", "role", "roles", ClaimTypes.Role })
            Assert.Single(twice.FindAll(type));
        Assert.Equal(3, PermissionClaims.Read(twice).Count);
    }

    [Fact]
    public async Task A_cached_answer_makes_no_second_call_and_a_failure_starts_the_backoff()
    {
        var working = TestServers.Forwarding(Stubs);
        using (var provider = Services(working))
        {
            await RequestAsync(provider, User());
            Assert.True((await RequestAsync(provider, User())).IsInRole("Administrator"));
            Assert.Equal(1, working.Count("/api/user-roles/"));
            Assert.Equal(1, working.Count("/api/user-permissions/"));
        }

        var failing = new FakeHandler(_ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)));
        using (var provider = Services(failing))
        {
            Assert.False((await RequestAsync(provider, User())).IsInRole("Administrator"));
            await RequestAsync(provider, User());
            Assert.Equal(1, failing.Count("/api/user-roles/"));
            Assert.Equal(1, failing.Count("/api/user-permissions/"));
        }
    }

    [Fact]
    public void Permission_claims_are_read_by_code_and_by_domain()
    {
        var principal = new ClaimsPrincipal(new ClaimsIdentity(new[]
        {
            new Claim(PermissionClaims.ClaimType, "pratiche:lettura"),
            new Claim(PermissionClaims.ClaimType, "Pratiche:scrittura"),
            new Claim(PermissionClaims.ClaimType, "pratiche:"),
            new Claim(PermissionClaims.ClaimType, "turni:lettura"),
        }));

        Assert.True(PermissionClaims.Has(principal, " PRATICHE:LETTURA "));
        Assert.False(PermissionClaims.Has(principal, "turni:modifica"));
        Assert.Equal(new[] { "lettura", "scrittura" }, PermissionClaims.ValuesOf(principal, "pratiche"));
    }
}
