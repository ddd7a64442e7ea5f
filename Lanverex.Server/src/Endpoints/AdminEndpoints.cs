/*
 * Maps the admin HTTP API under /api/admin; each route resolves the signed-in caller's claims into
 * an actor through ActorResolver, then hands that actor and the request data to AdminService.
 */
using Microsoft.Extensions.Options;
using Lanverex.Application.Admin;
using Lanverex.Contracts;
using Lanverex.Infrastructure.Persistence;
using Lanverex.Server.Auth;
using Lanverex.Server.Hosting;

namespace Lanverex.Server.Endpoints;

public static class AdminEndpoints
{
    public static IEndpointRouteBuilder MapAdmin(this IEndpointRouteBuilder app)
    {
        // RequireAuthorization on the group covers every route mapped on g below, so no handler
        // checks authentication itself.
        var g = app.MapGroup("/api/admin").WithTags("Admin").RequireAuthorization();

        g.MapPost("/roles", async (SaveRoleRequest request, System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors, AdminService admin, CancellationToken ct)
            => await admin.SaveRoleAsync(request, await actors.ResolveAsync(user, ct), ct));

        // If the query string has no take value, 100 is passed instead.
        g.MapGet("/audit", async (int? take, System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors, AdminService admin, CancellationToken ct)
            => await admin.ListAuditAsync(await actors.ResolveAsync(user, ct), take ?? 100, ct));

        g.MapPost("/audit/query", async (AuditQuery query, System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors, AdminService admin, CancellationToken ct)
            => await admin.QueryAuditAsync(await actors.ResolveAsync(user, ct), query, ct));

        g.MapGet("/export", async (System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors, AdminService admin, CancellationToken ct)
            => await admin.ExportCatalogAsync(await actors.ResolveAsync(user, ct), ct));

        // The data directory comes from the bound server options through AppPaths, so backups
        // follow the configured location.
        g.MapPost("/backup", async (System.Security.Claims.ClaimsPrincipal user, ActorResolver actors,
            AdminService admin, IOptions<ServerOptions> server, CancellationToken ct)
            => await admin.BackupDatabaseAsync(await actors.ResolveAsync(user, ct),
                AppPaths.GetDataDir(server.Value), ct));

        // Returning the builder lets callers chain further Map calls.
        return app;
    }
}
