// Applicazione di esempio che usa dRBACs.Client come farebbe un'applicazione ospite: login con
// l'IAM, username dall'anagrafica, ruoli e permission da Dependable RBACs, un augmenter proprio.
// Le impostazioni puntano agli stand-in di stubs/ su https://localhost:5101.
using System.Net;
using System.Security.Claims;
using dRBACs.Client.Extensions;
using dRBACs.Client.Iam;
using dRBACs.Client.Security;
using dRBACs.Client.Services;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddIamAuthentication(builder.Configuration).WithClaimsAugmenter<OfficeAugmenter>();
builder.Services.AddAuthorization();

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();

app.MapGet("/", (HttpContext http, IUserContext user) => Html(UserPage(http.User, user))).RequireAuthorization();
app.MapGet("/api/me", (HttpContext http, IUserContext user) => Results.Ok(Describe(http.User, user))).RequireAuthorization();
app.MapGet("/accesso-negato", () => Html("<h1>Accesso negato</h1><p>Questa pagina è riservata al ruolo Administrator.</p>"));

app.MapGet("/admin", async (IRbacClient rbac) =>
{
    var roles = await rbac.GetAllRolesAsync();
    var assignments = await rbac.GetAllUserRolesAsync();
    return Html("<h1>Amministrazione RBAC</h1><h2>Ruoli</h2>" + List(roles.Value?.Select(r => $"{r.Id}: {r.Name}")) +
                "<h2>Assegnazioni</h2>" + List(assignments.Value?.Select(a =>
                    $"{a.FiscalCode}: ruoli {string.Join(", ", a.RoleIds)}; permission {string.Join(", ", a.Permissions)}")));
}).RequireAuthorization(policy => policy.RequireRole("Administrator"));

var admin = app.MapGroup("/api/admin").RequireAuthorization(policy => policy.RequireRole("Administrator"));
admin.MapGet("/", async (IRbacClient rbac) =>
    Results.Ok(new { roles = (await rbac.GetAllRolesAsync()).Value, userRoles = (await rbac.GetAllUserRolesAsync()).Value }));
admin.MapPost("/users/{cf}/roles/{roleId}", async (string cf, string roleId, IRbacClient rbac) => Outcome(await rbac.AddRoleToUserAsync(cf, roleId)));
admin.MapDelete("/users/{cf}/roles/{roleId}", async (string cf, string roleId, IRbacClient rbac) => Outcome(await rbac.RemoveRoleFromUserAsync(cf, roleId)));
admin.MapPost("/users/{cf}/permissions/{permission}", async (string cf, string permission, IRbacClient rbac) => Outcome(await rbac.AddPermissionToUserAsync(cf, permission)));
admin.MapDelete("/users/{cf}/permissions/{permission}", async (string cf, string permission, IRbacClient rbac) => Outcome(await rbac.RemovePermissionFromUserAsync(cf, permission)));

app.Run();

static object Describe(ClaimsPrincipal principal, IUserContext user) => new
{
    user.UserId,
    user.Nome,
    user.CodiceFiscale,
    user.Email,
    user.TipoUtente,
    user.IsKeeper,
    user.IsAdmin,
    Roles = principal.FindAll(ClaimTypes.Role).Select(c => c.Value).ToList(),
    Permissions = PermissionClaims.Read(principal),
    Claims = principal.Claims.Select(c => new { c.Type, c.Value }).ToList(),
};

static string UserPage(ClaimsPrincipal principal, IUserContext user) =>
    $"<h1>{Encode(user.Nome)}</h1>" +
    List(new[]
    {
        $"Codice fiscale: {user.CodiceFiscale}", $"Email: {user.Email}", $"Tipo utente: {user.TipoUtente}",
        $"Vigilante: {user.IsKeeper}", $"Administrator: {user.IsAdmin}",
        $"Ruoli: {string.Join(", ", principal.FindAll(ClaimTypes.Role).Select(c => c.Value))}",
        $"Permission: {string.Join(", ", PermissionClaims.Read(principal))}",
    }) +
    "<h2>Claim</h2>" + List(principal.Claims.Select(c => $"{c.Type} = {c.Value}"));

static string List(IEnumerable<string>? items) => "<ul>" + string.Concat((items ?? []).Select(i => $"<li>{Encode(i)}</li>")) + "</ul>";

static string Encode(string? value) => WebUtility.HtmlEncode(value ?? "");

static IResult Html(string body) =>
    Results.Content($"<!doctype html><html lang=\"it\"><meta charset=\"utf-8\"><title>dRBACs.Client</title><body>{body}</body></html>", "text/html; charset=utf-8");

static IResult Outcome<T>(dRBACs.Client.Models.RbacResult<T> result) =>
    result.IsSuccess ? Results.NoContent() : Results.Problem(result.Error, statusCode: result.StatusCode ?? StatusCodes.Status502BadGateway);

/// <summary>Augmenter di esempio: aggiunge l'ufficio del dipendente risolto in anagrafica.</summary>
sealed class OfficeAugmenter : IIamClaimsAugmenter
{
    public Task AugmentAsync(IamClaimsAugmentationContext context, CancellationToken ct)
    {
        context.Identity.AddClaim(new Claim("example:ufficio", context.Employee?.Dipartimento ?? "sconosciuto"));
        return Task.CompletedTask;
    }
}
