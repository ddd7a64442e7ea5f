/*
 * Maps site-scoped CRUD routes for four catalogues: styles, brands, smells and markets. Each Map
 * method creates a subgroup and returns the parent group so the registrations can be chained.
 * Every handler first awaits the matching ResourceScope.Require*Async call with the caller's
 * claims. List and get handlers hand the returned scope to StoreService; save and delete handlers
 * discard it and pass the actor's name, root flag and, for saves, provenance. PUT routes take
 * their id from the URL and POST routes force it to null.
 */
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using System.Security.Claims;

namespace Lanverex.Server.Endpoints;

// Rutas REST de catálogos (categorías, marcas, olores, supermercados)
// acotadas por sitio.
public static class MasterDataEndpoints
{
    // Catálogo de categorías (style).
    public static RouteGroupBuilder MapStyles(this RouteGroupBuilder group)
    {
        // Routes under this subgroup are relative to /styles, and the parent group's conventions
        // also apply to them.
        var styles = group.MapGroup("/styles");

        styles.MapGet("/", async ([FromQuery] bool? active, ClaimsPrincipal user,
            ActorResolver actor, StoreService store, SiteScope sites, CancellationToken ct) =>
        {
            // Only the style list is filtered by the scope; a null active flag is passed through,
            // not defaulted.
            var scope = await ResourceScope.RequireStyleAsync(sites, user, ct);
            return await store.ListStylesAsync(active, scope, ct);
        });

        styles.MapPut("/{id:guid}", async (Guid id, SaveStyleRequest request, ClaimsPrincipal user,
            ActorResolver actor, StoreService store, SiteScope sites, CancellationToken ct) =>
        {
            await ResourceScope.RequireStyleAsync(sites, user, ct);
            // The with expression copies the request and sets Id from the route, so an Id in the
            // body is ignored on update.
            return await store.SaveStyleAsync(request with { Id = id },
                new Actor(actor.ResolveName(user)), actor.Provenance(user), actor.IsRoot(user), ct);
        });

        styles.MapPost("/", async (SaveStyleRequest request, ClaimsPrincipal user,
            ActorResolver actor, StoreService store, SiteScope sites, CancellationToken ct) =>
        {
            await ResourceScope.RequireStyleAsync(sites, user, ct);
            // A null Id is forced on create, so clients cannot pick the identifier.
            return await store.SaveStyleAsync(request with { Id = null },
                new Actor(actor.ResolveName(user)), actor.Provenance(user), actor.IsRoot(user), ct);
        });

        styles.MapDelete("/{id:guid}", async (Guid id, ClaimsPrincipal user,
            ActorResolver actor, StoreService store, SiteScope sites, CancellationToken ct) =>
        {
            await ResourceScope.RequireStyleAsync(sites, user, ct);
            // No exception handling here, so a failing delete propagates instead of becoming a
            // 409; success is a 204.
            await store.DeleteStyleAsync(id, new Actor(actor.ResolveName(user)), actor.IsRoot(user), ct);
            return Results.NoContent();
        });

        return group;
    }

    // Catálogo de marcas (brand).
    public static RouteGroupBuilder MapBrands(this RouteGroupBuilder group)
    {
        // Brands differ from the other catalogues: the list accepts a search term, and save and
        // delete also take provenance.
        var brands = group.MapGroup("/brands");

        brands.MapGet(
            "/",
            async ([FromQuery] bool? active, [FromQuery] string? search, ClaimsPrincipal user,
                ActorResolver actor, StoreService store, SiteScope sites, CancellationToken ct) =>
            {
                // Both the optional active flag and the optional search text go to the store as
                // received, nulls included.
                var scope = await ResourceScope.RequireBrandAsync(sites, user, ct);
                return await store.ListBrandsAsync(active, search, scope, ct);
            });

        brands.MapPut(
            "/{id:guid}",
            async (
                Guid id,
                SaveBrandRequest request,
                ClaimsPrincipal user,
                ActorResolver actor,
                StoreService store,
                SiteScope sites,
                CancellationToken ct) =>
            {
                await ResourceScope.RequireBrandAsync(sites, user, ct);
                // The argument order differs from the other catalogues: the root flag comes before
                // provenance, so keep the order when changing this call.
                return await store.SaveBrandAsync(request with { Id = id }, new Actor(actor.ResolveName(user)), actor.IsRoot(user), actor.Provenance(user), ct);
            });

        brands.MapPost(
            "/",
            async (
                SaveBrandRequest request,
                ClaimsPrincipal user,
                ActorResolver actor,
                StoreService store,
                SiteScope sites,
                CancellationToken ct) =>
            {
                await ResourceScope.RequireBrandAsync(sites, user, ct);
                return await store.SaveBrandAsync(request with { Id = null }, new Actor(actor.ResolveName(user)), actor.IsRoot(user), actor.Provenance(user), ct);
            });

        brands.MapDelete(
            "/{id:guid}",
            async (
                Guid id,
                ClaimsPrincipal user,
                ActorResolver actor,
                StoreService store,
                SiteScope sites,
                CancellationToken ct) =>
            {
                await ResourceScope.RequireBrandAsync(sites, user, ct);
                // Instead of returning 204 like the other deletes, this one sends whatever the
                // store returns in a 200 body.
                var result = await store.DeleteBrandAsync(id, new Actor(actor.ResolveName(user)), actor.IsRoot(user), actor.Provenance(user), ct);
                return Results.Ok(result);
            });

        return group;
    }

    // Catálogo de olores (smell).
    public static RouteGroupBuilder MapSmells(this RouteGroupBuilder group)
    {
        // The smell routes follow the same pattern as styles: list, update, create and delete,
        // with no get-by-id route.
        var smells = group.MapGroup("/smells");

        smells.MapGet("/", async ([FromQuery] bool? active, ClaimsPrincipal user,
            ActorResolver actor, StoreService store, SiteScope sites, CancellationToken ct) =>
        {
            var scope = await ResourceScope.RequireSmellAsync(sites, user, ct);
            // A null active value reaches the store unchanged, and the scope limits the results.
            return await store.ListSmellsAsync(active, scope, ct);
        });

        smells.MapPut("/{id:guid}", async (Guid id, SaveSmellRequest request, ClaimsPrincipal user,
            ActorResolver actor, StoreService store, SiteScope sites, CancellationToken ct) =>
        {
            await ResourceScope.RequireSmellAsync(sites, user, ct);
            return await store.SaveSmellAsync(request with { Id = id },
                new Actor(actor.ResolveName(user)), actor.Provenance(user), actor.IsRoot(user), ct);
        });

        smells.MapPost("/", async (SaveSmellRequest request, ClaimsPrincipal user,
            ActorResolver actor, StoreService store, SiteScope sites, CancellationToken ct) =>
        {
            await ResourceScope.RequireSmellAsync(sites, user, ct);
            return await store.SaveSmellAsync(request with { Id = null },
                new Actor(actor.ResolveName(user)), actor.Provenance(user), actor.IsRoot(user), ct);
        });

        smells.MapDelete("/{id:guid}", async (Guid id, ClaimsPrincipal user,
            ActorResolver actor, StoreService store, SiteScope sites, CancellationToken ct) =>
        {
            await ResourceScope.RequireSmellAsync(sites, user, ct);
            // Delete passes no provenance and answers 204, and a failing store call propagates.
            await store.DeleteSmellAsync(id, new Actor(actor.ResolveName(user)), actor.IsRoot(user), ct);
            return Results.NoContent();
        });

        return group;
    }

    // Catálogo de supermercados/markets.
    public static RouteGroupBuilder MapMarkets(this RouteGroupBuilder group)
    {
        // Markets are the only catalogue here with a get-by-id route alongside the list.
        var markets = group.MapGroup("/markets");

        markets.MapGet("/", async ([FromQuery] bool? active, ClaimsPrincipal user,
            ActorResolver actor, StoreService store, SiteScope sites, CancellationToken ct) =>
        {
            var scope = await ResourceScope.RequireMarketAsync(sites, user, ct);
            return await store.ListMarketsAsync(active, scope, ct);
        });

        // The guid route constraint means a segment that is not a GUID never reaches this handler.
        markets.MapGet("/{id:guid}", async (Guid id, ClaimsPrincipal user,
            ActorResolver actor, StoreService store, SiteScope sites, CancellationToken ct) =>
        {
            var scope = await ResourceScope.RequireMarketAsync(sites, user, ct);
            var market = await store.GetMarketAsync(id, scope, ct);
            // A null from the scoped lookup becomes an empty 404; a found market is returned with
            // 200.
            return market is null ? Results.NotFound() : Results.Ok(market);
        });

        markets.MapPut("/{id:guid}", async (Guid id, SaveMarketRequest request, ClaimsPrincipal user,
            ActorResolver actor, StoreService store, SiteScope sites, CancellationToken ct) =>
        {
            await ResourceScope.RequireMarketAsync(sites, user, ct);
            return await store.SaveMarketAsync(request with { Id = id },
                new Actor(actor.ResolveName(user)), actor.Provenance(user), actor.IsRoot(user), ct);
        });

        markets.MapPost("/", async (SaveMarketRequest request, ClaimsPrincipal user,
            ActorResolver actor, StoreService store, SiteScope sites, CancellationToken ct) =>
        {
            await ResourceScope.RequireMarketAsync(sites, user, ct);
            // The Id is forced to null so the POST body cannot choose it; the same save call
            // serves both update and create.
            return await store.SaveMarketAsync(request with { Id = null },
                new Actor(actor.ResolveName(user)), actor.Provenance(user), actor.IsRoot(user), ct);
        });

        markets.MapDelete("/{id:guid}", async (Guid id, ClaimsPrincipal user,
            ActorResolver actor, StoreService store, SiteScope sites, CancellationToken ct) =>
        {
            await ResourceScope.RequireMarketAsync(sites, user, ct);
            await store.DeleteMarketAsync(id, new Actor(actor.ResolveName(user)), actor.IsRoot(user), ct);
            return Results.NoContent();
        });

        // Returning the original group lets the caller keep chaining Map calls.
        return group;
    }
}
