/*
 * Maps the master-record deletion endpoints under api/v1. Each handler resolves the caller's actor
 * and passes it, together with the master kind and, where present, the id, to
 * MasterDeletionService, whose result becomes the response.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Lanverex.Application;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

/// <summary>
/// Borrado de maestros (<see cref="MasterDeletionService"/>): comprobación previa,
/// borrado con traspaso opcional de lo enlazado a otro registro, listado de lo
/// borrado y restauración.
/// </summary>
public static class DeletionEndpoints
{
    public static IEndpointRouteBuilder MapDeletionApi(this IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("api/v1").RequireAuthorization();

        // The kind is bound from the route as the MasterKind enum. The id must satisfy the :guid
        // constraint, or the route does not match.
        api.MapGet("masters/{kind}/{id:guid}/deletion", async (MasterKind kind, Guid id,
            ClaimsPrincipal user, ActorResolver actors, MasterDeletionService deletions, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            return await deletions.CheckAsync(actor, kind, id, ct);
        });

        // The moveTo value is an optional query parameter, and when it is left out DeleteAsync
        // receives null for it.
        api.MapDelete("masters/{kind}/{id:guid}", async (MasterKind kind, Guid id, Guid? moveTo,
            ClaimsPrincipal user, ActorResolver actors, MasterDeletionService deletions, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            return await deletions.DeleteAsync(actor, kind, id, moveTo, ct);
        });

        // Lo borrado de ese tipo de maestro.
        api.MapGet("masters/{kind}/deleted", async (MasterKind kind, ClaimsPrincipal user,
            ActorResolver actors, MasterDeletionService deletions, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            return await deletions.ListDeletedAsync(actor, kind, ct);
        });

        // Restore is a POST on the same {kind}/{id} path shape that the check and delete routes
        // use.
        api.MapPost("masters/{kind}/{id:guid}/restore", async (MasterKind kind, Guid id,
            ClaimsPrincipal user, ActorResolver actors, MasterDeletionService deletions, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            return await deletions.RestoreAsync(actor, kind, id, ct);
        });

        return app;
    }
}
