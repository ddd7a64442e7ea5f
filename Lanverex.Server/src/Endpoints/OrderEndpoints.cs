/*
 * Registers four authorized HTTP endpoints for restaurant order operations. Each handler turns the
 * request's ClaimsPrincipal into an actor through ActorResolver, then passes the route ids, any
 * JSON body, that actor and the cancellation token to one RestaurantService method. The handler
 * returns whatever that method returns as the response. The handlers share no state, and the
 * extension returns the same app so registration calls can be chained.
 */
using Lanverex.Application.Restaurant;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using System.Security.Claims;

namespace Lanverex.Server.Endpoints;

public static class OrderEndpoints
{
    public static WebApplication MapOrderEndpoints(this WebApplication app)
    {
        // The :guid constraints keep this route from matching when either segment is not a GUID.
        // This PATCH reads no body, so the service works from the two ids and the actor alone.
        app.MapPatch("/api/items/{id:guid}/{itemId:guid}/prices", async (
            Guid id,
            Guid itemId,
            ClaimsPrincipal user,
            ActorResolver actorResolver,
            RestaurantService service,
            CancellationToken ct) =>
        {
            var actor = actorResolver.Resolve(user);
            var prices = await service.AddMenuItemPricesAsync(id, itemId, actor, ct);
            return prices;
        })
        .WithTags("Restaurant")
        .Produces<IReadOnlyList<ListPriceDto>>()
        .RequireAuthorization();

        // The request body is bound from JSON and passed to the service whole, along with both
        // route ids.
        app.MapPost("/api/items/{id:guid}/recipe/{itemId:guid}/split", async (
            Guid id,
            Guid itemId,
            SplitItemRequest body,
            ClaimsPrincipal user,
            ActorResolver actorResolver,
            RestaurantService service,
            CancellationToken ct) =>
        {
            var actor = actorResolver.Resolve(user);
            var dto = await service.SplitDiningItemAsync(id, itemId, body, actor, ct);
            return dto;
        })
        .WithTags("Restaurant")
        .Produces<DiningOrderDto>()
        .RequireAuthorization();

        app.MapPost("/api/items/{id:guid}/invoice", async (
            Guid id,
            MoveItemsRequest body,
            ClaimsPrincipal user,
            ActorResolver actorResolver,
            RestaurantService service,
            CancellationToken ct) =>
        {
            var actor = actorResolver.Resolve(user);
            var dto = await service.MoveDiningItemIdsToInvoiceAsync(id, body, actor, ct);
            return dto;
        })
        .WithTags("Restaurant")
        .Produces<DiningOrderDto>()
        .RequireAuthorization();

        // Only TargetTableNumber is read from the body; no other field of TableRequest reaches the
        // service.
        app.MapPost("/api/items/{id:guid}/transfer", async (
            Guid id,
            TableRequest body,
            ClaimsPrincipal user,
            ActorResolver actorResolver,
            RestaurantService service,
            CancellationToken ct) =>
        {
            var actor = actorResolver.Resolve(user);
            var dto = await service.TransferTableAsync(id, body.TargetTableNumber, actor, ct);
            return dto;
        })
        .WithTags("Restaurant")
        .Produces<DiningOrderDto>()
        .RequireAuthorization();

        // Returning the app lets the caller chain further mappings after this one.
        return app;
    }
}
