/*
 * Registers HTTP routes for product brands, units and retail stock, each handing off to
 * CatalogService. Routes other than the unit list first turn the signed-in caller's claims into an
 * actor through ActorResolver and pass it to the service.
 */
using System.Security.Claims;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server;

public static class RetailCompleteEndpoints
{
    public static void MapRetailCompleteEndpoints(this IEndpointRouteBuilder api)
    {
        api.MapPost("/catalog/brands", async (
            SaveProductBrandRequest r, ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct) =>
        {
            var actor = await a.FromClaimsAsync(u, ct);
            // Any Id sent in the body is replaced, so a create request cannot choose the record's
            // id; the same upsert call serves both create and update.
            return await s.UpsertProductBrandAsync(r with { Id = Guid.Empty }, actor, ct);
        });
        api.MapPut("/catalog/brands/{id:guid}", async (
            Guid id, SaveProductBrandRequest r, ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct) =>
        {
            var actor = await a.FromClaimsAsync(u, ct);
            // The route id overrides any Id in the body, so the update targets the record named in
            // the URL.
            return await s.UpsertProductBrandAsync(r with { Id = id }, actor, ct);
        });

        api.MapGet("/catalog/units", (CatalogService svc, CancellationToken ct) =>
            svc.GetUnitsAsync(ct));
        api.MapPost("/catalog/units", async (
            SaveUnitRequest r, ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct) =>
        {
            var actor = await a.FromClaimsAsync(u, ct);
            return await s.UpsertUnitAsync(r with { Id = Guid.Empty }, actor, ct);
        });
        api.MapPut("/catalog/units/{id:guid}", async (
            Guid id, SaveUnitRequest r, ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct) =>
        {
            var actor = await a.FromClaimsAsync(u, ct);
            return await s.UpsertUnitAsync(r with { Id = id }, actor, ct);
        });

        api.MapGet("/stock", async (
            bool? darBajos, ClaimsPrincipal user, ActorResolver actors, CatalogService svc, CancellationToken ct) =>
        {
            var actor = await actors.FromClaimsAsync(user, ct);
            // Only darBajos=true is forwarded as true; false and an absent value both become null,
            // so the service cannot tell them apart.
            return Results.Ok(await svc.GetRetailStockAsync(actor, darBajos == true ? true : null, actor.IsAdmin, ct));
        });
    }
}
