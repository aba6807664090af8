using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using dRBACs.Client.Iam;
using dRBACs.Client.Security;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace dRBACs.Client.Tests;

/// <summary>Le regole del login: codice fiscale, userinfo e ruoli dell'IdP.</summary>
public class IamClaimsMapperTests
{
    private sealed class UserInfo(string? json) : IIamUserInfoClient
    {
        public Task<string?> GetRawUserInfoAsync(string accessToken, CancellationToken ct = default) => Task.FromResult(json);
    }

    private static async Task<TokenValidatedContext> MapAsync(string? userInfo, IamAuthenticationOptions options, params Claim[] idToken)
    {
        var principal = new ClaimsPrincipal(new ClaimsIdentity(idToken, "oidc", "email", "role"));
        var scheme = new AuthenticationScheme("oidc", null, typeof(OpenIdConnectHandler));
        var context = new TokenValidatedContext(new DefaultHttpContext(), scheme, new OpenIdConnectOptions(), principal, new AuthenticationProperties())
        {
            TokenEndpointResponse = new OpenIdConnectMessage { AccessToken = "access" },
        };
        var mapper = new IamClaimsMapper(new UserInfo(userInfo), Array.Empty<IIamClaimsAugmenter>(), Options.Create(options), NullLogger<IamClaimsMapper>.Instance);
        await mapper.MapAsync(context);
        return context;
    }

    [Fact]
    public void Outside_Strict_an_id_token_nonce_that_this_client_did_not_issue_is_refused()
    {
        var oidc = new OpenIdConnectOptions();
        IamOpenIdConnectSetup.ConfigureOpenIdConnect(oidc, new IamAuthenticationOptions { ValidationMode = IamValidationMode.Discovery });
        var response = new OpenIdConnectProtocolValidationContext
        {
            ProtocolMessage = new OpenIdConnectMessage { IdToken = "id", AccessToken = "access" },
            ValidatedIdToken = new JwtSecurityToken(claims: new[] { new Claim("nonce", "di-un-altro-login") }),
        };

        Assert.Throws<OpenIdConnectProtocolInvalidNonceException>(() => oidc.ProtocolValidator.ValidateTokenResponse(response));
    }

    [Fact]
    public async Task The_userinfo_fiscal_code_wins_and_the_id_tokens_is_the_fallback()
    {
        var withUserInfo = await MapAsync("{\"cf\":\"BNCLRA85M41F205X\"}", new IamAuthenticationOptions(), new Claim("cf", "RSSMRA80A01H501U"));
        var withoutUserInfo = await MapAsync(null, new IamAuthenticationOptions(), new Claim("cf", " rssmra80a01h501u "));

        Assert.Null(withUserInfo.Result);
        Assert.Equal("BNCLRA85M41F205X", withUserInfo.Principal!.FindFirst(ClaimTypes.SerialNumber)?.Value);
        Assert.Null(withoutUserInfo.Result);
        Assert.Equal("RSSMRA80A01H501U", withoutUserInfo.Principal!.FindFirst(ClaimTypes.SerialNumber)?.Value);
    }

    [Fact]
    public async Task Without_userinfo_and_without_a_fiscal_code_in_the_id_token_the_login_fails()
    {
        var context = await MapAsync(null, new IamAuthenticationOptions(), new Claim("sub", "spid-rossi"));

        Assert.NotNull(context.Result?.Failure);
    }

    [Theory]
    [InlineData(true, true, false)]
    [InlineData(true, false, true)]
    [InlineData(false, true, true)]
    public async Task IdP_roles_are_discarded_only_when_RBAC_decides_roles(bool useRbacRoles, bool ignoreIdpRoles, bool kept)
    {
        var options = new IamAuthenticationOptions { UseRbacRoles = useRbacRoles, IgnoreIdentityProviderRoles = ignoreIdpRoles };

        var context = await MapAsync(null, options, new Claim("cf", "RSSMRA80A01H501U"), new Claim("role", "idp"), new Claim(ClaimTypes.Role, "idp"));

        Assert.Null(context.Result);
        Assert.Equal(kept, context.Principal!.IsInRole("idp"));
        Assert.Equal(kept ? 2 : 0, context.Principal.Claims.Count(c => c.Value == "idp"));
    }

    [Fact]
    public void Fiscal_code_claims_are_read_in_order_and_normalised()
    {
        var principal = new ClaimsPrincipal(new ClaimsIdentity(new[]
        {
            new Claim("taxId", "TAXID"), new Claim("cf", " rssmra80a01h501u "), new Claim("codice_fiscale", "  "),
        }));

        Assert.Equal("RSSMRA80A01H501U", FiscalCodeClaims.Resolve(principal));
        Assert.Null(FiscalCodeClaims.Resolve(new ClaimsPrincipal(new ClaimsIdentity())));
    }

    [Fact]
    public void The_profile_reads_the_SPID_fiscal_code_first_and_the_SAML_attributes()
    {
        var saml = "data:application/xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(
            "<Response><Attribute Name=\"email\"><AttributeValue> mario@example.it </AttributeValue></Attribute></Response>"));
        var userData = JsonSerializer.Serialize(new { version = 2, taxID = "rssmra80a01h501u", rawResponse = saml });

        var profile = IamUserProfile.Parse(JsonSerializer.Serialize(new { cf = "OTHER", user_data = userData }), out var error);
        var partial = IamUserProfile.Parse("{\"fiscal_number\":\"bnclra85m41f205x\",\"user_data\":\"{non json\"}", out var partialError);

        Assert.Null(error);
        Assert.Equal("RSSMRA80A01H501U", profile.FiscalCode);
        Assert.Equal("2", profile.SpidUserData!.Version);
        Assert.Equal("mario@example.it", profile.SamlAttributes["email"]);
        Assert.NotNull(partialError);
        Assert.Equal("BNCLRA85M41F205X", partial.FiscalCode);
    }
}
