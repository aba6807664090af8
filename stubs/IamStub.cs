// Stand-in dell'IAM regionale (profilo spid-oidc-iam): un semplice sostituto del servizio di
// accesso, non il servizio reale. Pubblica discovery e JWKS (chiave RSA creata all'avvio), una
// pagina /authorize.html per scegliere un utente di data/iam-users.json al posto di SPID/CIE, lo
// scambio del codice con controllo di client e PKCE, l'id_token RS256 e lo userinfo con user_data
// e la risposta SAML in base64.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Stubs;

public static class IamStub
{
    private sealed record PendingCode(JsonObject User, string RedirectUri, string? Nonce, string? Challenge, DateTimeOffset ExpiresAt);

    private sealed record IssuedToken(JsonObject User, DateTimeOffset ExpiresAt);

    public static void Map(WebApplication app, IConfiguration settings, string usersFile)
    {
        var clientId = settings["ClientId"];
        var clientSecret = settings["ClientSecret"];
        var users = JsonNode.Parse(File.ReadAllText(usersFile))!.AsArray().Select(u => u!.AsObject()).ToList();
        var rsa = RSA.Create(2048);
        var key = new RsaSecurityKey(rsa) { KeyId = Guid.NewGuid().ToString("N") };
        var codes = new ConcurrentDictionary<string, PendingCode>();
        var accessTokens = new ConcurrentDictionary<string, IssuedToken>();

        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var issuer = Issuer(request);
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = issuer,
                ["authorization_endpoint"] = issuer + "/authorize.html",
                ["token_endpoint"] = issuer + "/younity/api/token_api.php",
                ["userinfo_endpoint"] = issuer + "/younity/api/user_info_api.php",
                ["end_session_endpoint"] = issuer + "/logout-authorize.html",
                ["jwks_uri"] = issuer + "/jwks",
                ["response_types_supported"] = new[] { "code" },
                ["response_modes_supported"] = new[] { "form_post" },
                ["subject_types_supported"] = new[] { "public" },
                ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
                ["code_challenge_methods_supported"] = new[] { "S256" },
            });
        });

        app.MapGet("/jwks", () =>
        {
            var parameters = rsa.ExportParameters(false);
            return Results.Json(new
            {
                keys = new[]
                {
                    new
                    {
                        kty = "RSA", use = "sig", alg = "RS256", kid = key.KeyId,
                        n = Base64UrlEncoder.Encode(parameters.Modulus), e = Base64UrlEncoder.Encode(parameters.Exponent),
                    },
                },
            });
        });

        // Al posto di SPID/CIE: un modulo per scegliere l'utente, che rimanda i parametri della richiesta.
        app.MapGet("/authorize.html", (HttpRequest request) =>
        {
            var query = request.Query;
            if (query["client_id"] != clientId || query["response_type"] != "code" || string.IsNullOrEmpty(query["redirect_uri"]))
                return Results.BadRequest("client_id, response_type o redirect_uri non validi.");
            if (!string.IsNullOrEmpty(query["code_challenge"]) && query["code_challenge_method"] != "S256")
                return Results.BadRequest("È accettato solo code_challenge_method=S256.");

            var hidden = string.Concat(query.Select(p => Hidden(p.Key, p.Value.ToString())));
            var choices = string.Concat(users.Select(u =>
                $"<p><label><input type=\"radio\" name=\"user\" value=\"{Encode(u["sub"])}\" required> " +
                $"{Encode(u["givenName"])} {Encode(u["familyName"])} ({Encode(u["cf"])})</label></p>"));
            return Html($"<h1>IAM di prova</h1><form method=\"post\" action=\"/authorize.html\">{hidden}{choices}<button>Accedi</button></form>");
        });

        app.MapPost("/authorize.html", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var user = users.FirstOrDefault(u => (string?)u["sub"] == form["user"]);
            var redirectUri = form["redirect_uri"].ToString();
            if (form["client_id"] != clientId || user is null || string.IsNullOrEmpty(redirectUri))
                return Results.BadRequest("Client, utente o redirect_uri non validi.");

            var code = RandomValue();
            codes[code] = new PendingCode(user, redirectUri, NullIfEmpty(form["nonce"]), NullIfEmpty(form["code_challenge"]),
                DateTimeOffset.UtcNow.AddMinutes(2));

            // response_mode=form_post: il browser rimanda code e state al client con un modulo automatico.
            var fields = Hidden("code", code) + (string.IsNullOrEmpty(form["state"]) ? "" : Hidden("state", form["state"].ToString()));
            return Html($"<form method=\"post\" action=\"{Encode(redirectUri)}\">{fields}<button>Continua</button></form>" +
                        "<script>document.forms[0].submit()</script>");
        });

        app.MapPost("/younity/api/token_api.php", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["client_id"] != clientId || form["client_secret"] != clientSecret)
                return Results.Json(new { error = "invalid_client" }, statusCode: StatusCodes.Status401Unauthorized);

            if (form["grant_type"] != "authorization_code"
                || !codes.TryRemove(form["code"].ToString(), out var pending)
                || pending.ExpiresAt < DateTimeOffset.UtcNow
                || pending.RedirectUri != form["redirect_uri"]
                || (pending.Challenge is not null && pending.Challenge != S256(form["code_verifier"].ToString())))
                return Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status400BadRequest);

            var now = DateTime.UtcNow;
            var accessToken = RandomValue();
            accessTokens[accessToken] = new IssuedToken(pending.User, now.AddHours(1));

            var user = pending.User;
            var claims = new Dictionary<string, object>
            {
                ["sub"] = (string)user["sub"]!,
                ["cf"] = (string)user["cf"]!,
                ["name"] = $"{user["givenName"]} {user["familyName"]}",
                ["email"] = (string)user["email"]!,
            };
            if (pending.Nonce is not null)
                claims["nonce"] = pending.Nonce;
            var roles = user["roles"]?.AsArray().Select(r => (string)r!).ToArray() ?? [];
            if (roles.Length > 0)
                claims["role"] = roles;

            var idToken = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = Issuer(request),
                Audience = clientId,
                Claims = claims,
                IssuedAt = now,
                NotBefore = now,
                Expires = now.AddHours(1),
                SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256),
            });

            return Results.Json(new { access_token = accessToken, token_type = "Bearer", expires_in = 3600, id_token = idToken });
        });

        app.MapGet("/younity/api/user_info_api.php", (HttpRequest request) =>
        {
            var authorization = request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal)
                || !accessTokens.TryGetValue(authorization["Bearer ".Length..], out var issued)
                || issued.ExpiresAt < DateTimeOffset.UtcNow)
                return Results.Unauthorized();

            return Results.Json(UserInfo(issued.User));
        });

        app.MapGet("/logout-authorize.html", (HttpRequest request) =>
        {
            var back = request.Query["post_logout_redirect_uri"].ToString();
            return string.IsNullOrEmpty(back) ? Html("<p>Sessione IAM chiusa.</p>") : Results.Redirect(back);
        });
    }

    /// <summary>Lo userinfo del profilo: campi di base e gli attributi SPID serializzati in user_data.</summary>
    private static JsonObject UserInfo(JsonObject user)
    {
        XNamespace saml = "urn:oasis:names:tc:SAML:2.0:assertion";
        var response = new XElement(XName.Get("Response", "urn:oasis:names:tc:SAML:2.0:protocol"),
            new XElement(saml + "Assertion", new XElement(saml + "AttributeStatement",
                new[] { "email", "digitalAddress" }.Select(name => new XElement(saml + "Attribute",
                    new XAttribute("Name", name), new XElement(saml + "AttributeValue", (string?)user[name]))))));

        var userData = new JsonObject
        {
            ["version"] = 1,
            ["sub"] = (string?)user["sub"],
            ["givenName"] = (string?)user["givenName"],
            ["familyName"] = (string?)user["familyName"],
            ["taxID"] = (string?)user["cf"],
            ["telephone"] = (string?)user["telephone"],
            ["address"] = user["address"]?.DeepClone(),
            ["idp"] = (string?)user["idp"],
            ["channel"] = (string?)user["channel"],
            ["rawResponse"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(response.ToString(SaveOptions.DisableFormatting))),
        };

        return new JsonObject
        {
            ["sub"] = (string?)user["sub"],
            ["cf"] = (string?)user["cf"],
            ["mail"] = (string?)user["email"],
            ["givenName"] = (string?)user["givenName"],
            ["familyName"] = (string?)user["familyName"],
            ["user_data"] = userData.ToJsonString(),
        };
    }

    private static string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static string S256(string verifier) => Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    private static string RandomValue() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));

    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    private static string Encode(object? value) => WebUtility.HtmlEncode(value?.ToString() ?? "");

    private static string Hidden(string name, string value) => $"<input type=\"hidden\" name=\"{Encode(name)}\" value=\"{Encode(value)}\">";

    private static IResult Html(string body) =>
        Results.Content($"<!doctype html><html lang=\"it\"><meta charset=\"utf-8\"><title>IAM di prova</title><body>{body}</body></html>", "text/html; charset=utf-8");
}
