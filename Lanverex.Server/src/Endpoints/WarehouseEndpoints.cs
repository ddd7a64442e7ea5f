/*
 * Maps warehouse list, read, update, create and delete routes under a /warehouses subgroup of the
 * given route group. Every handler first awaits ResourceScope.RequireWarehouseAsync with the
 * caller's claims, then calls StoreService, passing that scope to the lookups. Update and delete
 * look the warehouse up within the scope before writing, and writes carry an Actor from the
 * resolved user name plus the root flag.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using System.Security.Claims;

namespace Lanverex.Server.Endpoints;

// CRUD de almacenes del servidor.
public static class WarehouseEndpoints
{
    public static RouteGroupBuilder MapWarehouses(this RouteGroupBuilder group)
    {
        var warehouses = group.MapGroup("/warehouses");

        // mine is an optional query flag, passed unchanged with the root flag to
        // ListWarehousesAsync.
        warehouses.MapGet(
            "/",
            async (
                bool? mine,
                ClaimsPrincipal user,
                ActorResolver actor,
                StoreService store,
                SiteScope sites,
                CancellationToken ct) =>
            {
                var scope = await ResourceScope.RequireWarehouseAsync(sites, user, ct);
                return await store.ListWarehousesAsync(mine, actor.IsRoot(user), scope, ct);
            });

        warehouses.MapGet(
            "/{id:guid}",
            async (Guid id, ClaimsPrincipal user, ActorResolver actor, StoreService store, SiteScope sites, CancellationToken ct) =>
            {
                var scope = await ResourceScope.RequireWarehouseAsync(sites, user, ct);
                var warehouse = await store.GetWarehouseAsync(id, scope, ct);
                // Any null lookup, whatever its cause in StoreService, becomes 404.
                return warehouse is null ? Results.NotFound() : Results.Ok(warehouse);
            });

        warehouses.MapPut(
            "/{id:guid}",
            async (
                Guid id,
                SaveWarehouseRequest request,
                ClaimsPrincipal user,
                ActorResolver actor,
                StoreService store,
                SiteScope sites,
                CancellationToken ct) =>
            {
                var scope = await ResourceScope.RequireWarehouseAsync(sites, user, ct);
                // The save call receives no scope, so this scoped lookup is what limits updates to
                // warehouses the scope can see; a miss returns 404 before anything is written.
                if (await store.GetWarehouseAsync(id, scope, ct) is null)
                    return Results.NotFound();
                // The route id replaces any Id in the body, so a body naming another Id still
                // saves the warehouse in the URL.
                return Results.Ok(await store.SaveWarehouseAsync(request with { Id = id }, new Actor(actor.ResolveName(user)), actor.Provenance(user), actor.IsRoot(user), ct));
            });

        warehouses.MapPost(
            "/",
            async (
                SaveWarehouseRequest request,
                ClaimsPrincipal user,
                ActorResolver actor,
                StoreService store,
                SiteScope sites,
                CancellationToken ct) =>
            {
                // The returned scope is discarded, but the call still completes before the save.
                await ResourceScope.RequireWarehouseAsync(sites, user, ct);
                // Id is forced to null so the body cannot choose which record is saved.
                return await store.SaveWarehouseAsync(request with { Id = null }, new Actor(actor.ResolveName(user)), actor.Provenance(user), actor.IsRoot(user), ct);
            });

        warehouses.MapDelete(
            "/{id:guid}",
            async Task<Results<NoContent, NotFound, Conflict<string>>> (
                Guid id,
                ClaimsPrincipal user,
                ActorResolver actor,
                StoreService store,
                SiteScope sites,
                CancellationToken ct) =>
            {
                var scope = await ResourceScope.RequireWarehouseAsync(sites, user, ct);
                if (await store.GetWarehouseAsync(id, scope, ct) is null)
                    return TypedResults.NotFound();
                try
                {
                    await store.DeleteWarehouseAsync(id, new Actor(actor.ResolveName(user)), actor.IsRoot(user), ct);
                    return TypedResults.NoContent();
                }
                catch (InvalidOperationException ex)
                {
                    // A store-side InvalidOperationException becomes 409 with its message as the
                    // body; other exceptions propagate.
                    return TypedResults.Conflict(ex.Message);
                }
            });

        // Returns the parent group, not the /warehouses subgroup, so further mappings chain on the
        // parent.
        return group;
    }
}
