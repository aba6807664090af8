// Sostituto di Dependable RBACs: le rotte che chiama dRBACs.Client.Services.RbacClient, su un
// archivio in memoria caricato all'avvio da data/rbac.json. Le modifiche cambiano davvero
// l'archivio (fino al riavvio). Non controlla l'access token dell'utente.
using System.Text.Json;

namespace Stubs;

public static class RbacStub
{
    private sealed class Store
    {
        public List<Role> Roles { get; set; } = new();
        public List<UserEntry> Users { get; set; } = new();
    }

    private sealed class Role
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
    }

    private sealed class UserEntry
    {
        public string FiscalCode { get; set; } = "";
        public List<string> RoleIds { get; set; } = new();
        public List<string> Permissions { get; set; } = new();
    }

    private sealed record PermissionBody(string? Permission);

    public static void Map(IEndpointRouteBuilder routes, string dataFile)
    {
        var store = JsonSerializer.Deserialize<Store>(File.ReadAllText(dataFile), JsonSerializerOptions.Web)!;
        var gate = new object();

        UserEntry? Find(string cf) =>
            store.Users.FirstOrDefault(u => string.Equals(u.FiscalCode, cf, StringComparison.OrdinalIgnoreCase));

        UserEntry FindOrAdd(string cf)
        {
            var user = Find(cf);
            if (user is null)
            {
                user = new UserEntry { FiscalCode = cf.ToUpperInvariant() };
                store.Users.Add(user);
            }
            return user;
        }

        IResult Locked(Func<IResult> action)
        {
            lock (gate) return action();
        }

        routes.MapGet("/api/roles", () => Locked(() => Results.Ok(store.Roles.ToList())));

        routes.MapGet("/api/user-roles", () => Locked(() => Results.Ok(store.Users.Select(u => new
        {
            id = u.FiscalCode,
            fiscalCode = u.FiscalCode,
            roleIds = u.RoleIds.ToList(),
            permissions = u.Permissions.ToList(),
        }).ToList())));

        // Un codice fiscale sconosciuto è un utente senza ruoli.
        routes.MapGet("/api/user-roles/{cf}", (string cf) => Locked(() =>
        {
            var roleIds = Find(cf)?.RoleIds ?? new List<string>();
            return Results.Ok(store.Roles.Where(r => roleIds.Contains(r.Id)).ToList());
        }));

        routes.MapPost("/api/user-roles/{cf}/roles/{roleId}", (string cf, string roleId) => Locked(() =>
        {
            if (store.Roles.All(r => r.Id != roleId))
                return Results.NotFound();
            var user = FindOrAdd(cf);
            if (!user.RoleIds.Contains(roleId))
                user.RoleIds.Add(roleId);
            return Results.NoContent();
        }));

        routes.MapDelete("/api/user-roles/{cf}/roles/{roleId}", (string cf, string roleId) => Locked(() =>
            Find(cf)?.RoleIds.Remove(roleId) == true ? Results.NoContent() : Results.NotFound()));

        routes.MapGet("/api/user-permissions/{cf}", (string cf) => Locked(() =>
            Results.Ok(new { fiscalCode = cf.ToUpperInvariant(), permissions = Find(cf)?.Permissions.ToList() ?? new List<string>() })));

        routes.MapPut("/api/user-permissions/{cf}", (string cf, List<string> permissions) => Locked(() =>
        {
            FindOrAdd(cf).Permissions = permissions.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct().ToList();
            return Results.NoContent();
        }));

        routes.MapPost("/api/user-permissions/{cf}", (string cf, PermissionBody body) => Locked(() =>
        {
            if (string.IsNullOrWhiteSpace(body.Permission))
                return Results.BadRequest();
            var user = FindOrAdd(cf);
            if (!user.Permissions.Contains(body.Permission))
                user.Permissions.Add(body.Permission);
            return Results.NoContent();
        }));

        routes.MapDelete("/api/user-permissions/{cf}/{permission}", (string cf, string permission) => Locked(() =>
            Find(cf)?.Permissions.Remove(permission) == true ? Results.NoContent() : Results.NotFound()));
    }
}
