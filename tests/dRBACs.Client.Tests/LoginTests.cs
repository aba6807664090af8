using System.Net;
using System.Security.Claims;
using dRBACs.Client.Iam;
using dRBACs.Client.Security;
using Microsoft.AspNetCore.Http;

namespace dRBACs.Client.Tests;

/// <summary>
/// Un'applicazione ospite fa login con l'IAM di prova; Mario Rossi è Administrator in RBAC e ha
/// due posizioni in anagrafica, Laura Bianchi è Vigilante.
/// </summary>
public class LoginTests : WithStubs
{
    private async Task<Browser> SignedInAsync(string user, string mode = "Strict", Action<IIamAuthenticationBuilder>? configure = null)
    {
        var browser = new Browser(await TestServers.StartAppAsync(Stubs, mode, configure), Stubs);
        var callback = await browser.LoginAsync(user);
        Assert.Equal(HttpStatusCode.Redirect, callback.StatusCode);
        return browser;
    }

    [Theory]
    [InlineData("Strict")]
    [InlineData("Discovery")]
    [InlineData("Relaxed")]
    public async Task Login_maps_the_IAM_profile_in_every_validation_mode(string mode)
    {
        var browser = await SignedInAsync("spid-rossi", mode);
        var me = await browser.MeAsync();

        Assert.True(browser.Outgoing.Count("/jwks") > 0, "la firma dell'id_token va verificata con le chiavi dell'IAM");
        Assert.Contains($"{ClaimTypes.SerialNumber}={Rossi}", me.Claims);
        Assert.Contains($"{ClaimTypes.GivenName}=Mario", me.Claims);
        Assert.Contains("spid:pec=mario.rossi@pec.example.it", me.Claims);
        Assert.Contains("spid:address.municipality=Roma", me.Claims);
        Assert.DoesNotContain(me.Claims, c => c.EndsWith("=amministratore-idp"));
    }

    [Fact]
    public async Task Augmenters_run_at_login_and_one_that_throws_does_not_stop_it()
    {
        var browser = await SignedInAsync("spid-rossi", configure: iam =>
            iam.WithClaimsAugmenter<ThrowingAugmenter>().WithClaimsAugmenter<OfficeAugmenter>());

        Assert.Contains($"office={Rossi}:Sistemi informativi", (await browser.MeAsync()).Claims);
    }

    [Fact]
    public async Task Login_adds_the_username_of_the_current_position_from_the_directory()
    {
        var me = await (await SignedInAsync("spid-rossi")).MeAsync();

        Assert.Contains("preferred_username=mario.rossi", me.Claims);
    }

    [Fact]
    public async Task Rbac_roles_become_role_claims_on_every_role_type()
    {
        var me = await (await SignedInAsync("spid-rossi")).MeAsync();

        Assert.True(me.InAdministratorRole);
        foreach (var type in new[] { "role", "roles", ClaimTypes.Role })
            Assert.Single(me.Claims, $"{type}=Administrator");
    }

    [Fact]
    public async Task Rbac_permissions_become_permission_claims()
    {
        var me = await (await SignedInAsync("cie-bianchi")).MeAsync();

        Assert.Equal(new[] { "permission=pratiche:lettura" }, me.Claims.Where(c => c.StartsWith("permission=")));
    }

    [Fact]
    public async Task User_context_describes_the_signed_in_user()
    {
        var me = await (await SignedInAsync("cie-bianchi")).MeAsync();

        Assert.Equal("BNCLRA85M41F205X", me.CodiceFiscale);
        Assert.Equal("laura.bianchi@example.it", me.Email);
        Assert.True(me.IsKeeper);
        Assert.False(me.IsAdmin);
    }

    [Fact]
    public void User_context_without_a_signed_in_user_has_no_id_name_fiscal_code_or_email()
    {
        var user = new UserContext(new HttpContextAccessor { HttpContext = new DefaultHttpContext() });

        Assert.Equal(new string?[] { null, null, null, null }, new[] { user.UserId, user.Nome, user.CodiceFiscale, user.Email });
    }

    [Fact]
    public async Task Api_paths_answer_401_and_403_while_pages_redirect()
    {
        var anonymous = new Browser(await TestServers.StartAppAsync(Stubs), Stubs);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/me")).StatusCode);
        var challenge = await anonymous.GetAsync("/me");
        Assert.Equal(HttpStatusCode.Redirect, challenge.StatusCode);
        Assert.StartsWith("https://stubs.test/authorize.html?", challenge.Headers.Location!.ToString());

        var keeper = await SignedInAsync("cie-bianchi");
        Assert.Equal(HttpStatusCode.Forbidden, (await keeper.GetAsync("/api/admin")).StatusCode);
        var denied = await keeper.GetAsync("/admin");
        Assert.Equal(HttpStatusCode.Redirect, denied.StatusCode);
        Assert.StartsWith("https://app.test/accesso-negato", denied.Headers.Location!.ToString());
    }

    private sealed class ThrowingAugmenter : IIamClaimsAugmenter
    {
        public Task AugmentAsync(IamClaimsAugmentationContext context, CancellationToken ct)
            => throw new InvalidOperationException("augmenter guasto");
    }

    private sealed class OfficeAugmenter : IIamClaimsAugmenter
    {
        public Task AugmentAsync(IamClaimsAugmentationContext context, CancellationToken ct)
        {
            context.Identity.AddClaim(new Claim("office", $"{context.FiscalCode}:{context.Employee?.Dipartimento}"));
            return Task.CompletedTask;
        }
    }
}
