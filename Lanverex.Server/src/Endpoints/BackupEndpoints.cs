/*
 * Registers the backup HTTP API under /api/backup, where every route requires an authenticated
 * caller. One route starts a local backup and three read, save or reset the backup location. Each
 * handler passes the configured server backup directory to AdminService, which does the work.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Admin;
using Lanverex.Application.Backup;
using Lanverex.Countries;
using Microsoft.Extensions.Options;
using Lanverex.Contracts;
using Lanverex.Infrastructure.Backup;
using Lanverex.Server.Auth;
using Lanverex.Server.Hosting;

namespace Lanverex.Server.Endpoints;

public static class BackupEndpoints
{
    public static IEndpointRouteBuilder MapBackupEndpoints(this IEndpointRouteBuilder routes)
    {
        var group = routes.MapGroup("/api/backup").WithTags("Backup").RequireAuthorization();

        // Every route reads BackupDirectory from the current ServerOptions value on each request,
        // so AdminService always receives the configured default alongside the request.
        group.MapPost("/local", async (ClaimsPrincipal user, ActorResolver actors, AdminService admin, IOptions<ServerOptions> server, CancellationToken ct) =>
        {
            // ExportRows is always true here, so callers of this route cannot ask for a backup
            // without row data.
            var request = new RequestBackupRequest { ExportRows = true };
            // The claims principal is turned into an actor first, so AdminService records who
            // asked for the backup.
            return await admin.RequestBackupAsync(actors.Resolve(user), request, backupDirectory: server.Value.BackupDirectory, ct: ct);
        }).RequireRateLimiting(RateLimitPolicies.LoginAndSignup);

        // The location routes call synchronous AdminService methods and wrap the result in
        // Task.FromResult.
        group.MapGet("/locations", (ClaimsPrincipal user, ActorResolver actors, AdminService admin, IOptions<ServerOptions> server, CancellationToken ct) =>
            Task.FromResult(admin.GetBackupLocation(backupDirectory: server.Value.BackupDirectory)));

        group.MapPost("/locations", (SaveBackupLocationRequest request, ClaimsPrincipal user, ActorResolver actors, AdminService admin, IOptions<ServerOptions> server, CancellationToken ct) =>
            Task.FromResult(admin.SaveBackupLocation(request, backupDirectory: server.Value.BackupDirectory)));

        group.MapPost("/locations/reset", (ClaimsPrincipal user, ActorResolver actors, AdminService admin, IOptions<ServerOptions> server, CancellationToken ct) =>
            Task.FromResult(admin.ResetBackupLocation(backupDirectory: server.Value.BackupDirectory)));
        // Returning the route builder lets callers chain further Map calls.
        return routes;
    }
}
