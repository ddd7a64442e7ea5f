/*
 * Registers the /branches routes on the caller's group: list, get by id, update, create and
 * delete. Every handler first awaits ResourceScope.RequireBranchAsync with the caller's claims.
 * Reads pass the returned scope to StoreService, while writes discard it and pass the actor name,
 * provenance and root flag instead. Create and delete turn an InvalidOperationException into a
 * 409.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using System.Security.Claims;

namespace Lanverex.Server.Endpoints;

// CRUD de sucursales del servidor.
public static class BranchEndpoints
{
    /// <summary>
    /// Adds routes to the group passed in and returns that same group, so calls can be chained.
    /// </summary>
    public static RouteGroupBuilder MapBranches(this RouteGroupBuilder group)
    {
        var branches = group.MapGroup("/branches");

        branches.MapGet(
            "/",
            async (
                [FromQuery] bool? withActive,
                ClaimsPrincipal user,
                ActorResolver actor,
                StoreService store,
                SiteScope sites,
                CancellationToken ct) =>
            {
                // The scope built from the caller's claims limits the listing, and a missing
                // withActive arrives as null and is passed on unchanged.
                var scope = await ResourceScope.RequireBranchAsync(sites, user, ct);
                return await store.ListBranchesAsync(withActive, actor.IsRoot(user), scope, ct);
            });

        branches.MapGet(
            "/{id:guid}",
            async (Guid id, ClaimsPrincipal user, ActorResolver actor, StoreService store, SiteScope sites, CancellationToken ct) =>
            {
                var scope = await ResourceScope.RequireBranchAsync(sites, user, ct);
                var branch = await store.GetBranchAsync(id, scope, ct);
                // When the store returns null the response is an empty 404; otherwise the branch
                // is sent with a 200.
                return branch is null ? Results.NotFound() : Results.Ok(branch);
            });

        branches.MapPut(
            "/{id:guid}",
            async (
                Guid id,
                SaveBranchRequest request,
                ClaimsPrincipal user,
                ActorResolver actor,
                StoreService store,
                SiteScope sites,
                CancellationToken ct) =>
            {
                await ResourceScope.RequireBranchAsync(sites, user, ct);
                // A record copy replaces any Id in the body with the route id, so the URL picks
                // the branch; store exceptions are not caught here.
                return await store.SaveBranchAsync(request with { Id = id }, new Actor(actor.ResolveName(user)), actor.Provenance(user), actor.IsRoot(user), ct);
            });

        // The typed Results union declares both possible responses: 200 with a BranchDto, or 409
        // with a string.
        branches.MapPost(
            "/",
            async Task<Results<Ok<BranchDto>, Conflict<string>>> (
                SaveBranchRequest request,
                ClaimsPrincipal user,
                ActorResolver actor,
                StoreService store,
                SiteScope sites,
                CancellationToken ct) =>
            {
                await ResourceScope.RequireBranchAsync(sites, user, ct);
                try
                {
                    // The Id is forced to null, so a POST body can never choose an id.
                    return TypedResults.Ok(await store.SaveBranchAsync(request with { Id = null }, new Actor(actor.ResolveName(user)), actor.Provenance(user), actor.IsRoot(user), ct));
                }
                catch (InvalidOperationException ex)
                {
                    // Only InvalidOperationException becomes a 409, with its message as the body;
                    // other exceptions propagate.
                    return TypedResults.Conflict(ex.Message);
                }
            });

        branches.MapDelete(
            "/{id:guid}",
            async Task<Results<NoContent, Conflict<string>>> (
                Guid id,
                ClaimsPrincipal user,
                ActorResolver actor,
                StoreService store,
                SiteScope sites,
                CancellationToken ct) =>
            {
                await ResourceScope.RequireBranchAsync(sites, user, ct);
                try
                {
                    // Unlike save, delete gets no provenance, and success is a 204 with no body.
                    await store.DeleteBranchAsync(id, new Actor(actor.ResolveName(user)), actor.IsRoot(user), ct);
                    return TypedResults.NoContent();
                }
                catch (InvalidOperationException ex)
                {
                    return TypedResults.Conflict(ex.Message);
                }
            });

        return group;
    }
}
