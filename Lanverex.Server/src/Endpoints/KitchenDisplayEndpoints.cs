/*
 * Serves the kitchen display over HTTP with one route that reads the kitchen board and three that
 * change kitchen items, each handing its work to RestaurantService. All routes share one group
 * that requires an authenticated caller. The write routes also resolve the caller to an actor and
 * return 401 when none is found, before the service is called.
 */
using Lanverex.Application.Restaurant;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class KitchenDisplayEndpoints
{
    public static IEndpointRouteBuilder MapKitchenDisplayEndpoints(this IEndpointRouteBuilder routes)
    {
        // Authorization set on the group applies to every route mapped on it below.
        var group = routes.MapGroup("/api/restaurant/kitchen")
            .RequireAuthorization()
            .WithTags("Kitchen");

        group.MapGet("/board", async Task<KitchenBoardDto> (
            Guid? stationId,
            bool? expo,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors,
            RestaurantService restaurant,
            CancellationToken ct) =>
        {
            // A missing expo query value becomes false, while a null stationId is passed on
            // unchanged.
            return await restaurant.GetKitchenBoardAsync(stationId, expo ?? false, ct);
        });

        group.MapPost("/items", async Task<IResult> (
            KitchenItemsRequest request,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors,
            RestaurantService restaurant,
            CancellationToken ct) =>
        {
            if (await actors.ResolveAsync(user, ct) is null) return TypedResults.Unauthorized();
            // The service's IResult is returned as it is, so its status codes reach the client
            // unaltered.
            return await restaurant.UpdateKitchenItemsAsync(request, ct);
        });

        // Because of the guid constraint, a path segment that is not a GUID matches no route.
        // ready is not in the path, so it binds from the query string.
        group.MapPut("/items/{itemId:guid}/ready", async Task<IResult> (
            Guid itemId,
            bool ready,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors,
            RestaurantService restaurant,
            CancellationToken ct) =>
        {
            if (await actors.ResolveAsync(user, ct) is null) return TypedResults.Unauthorized();
            return await restaurant.SetKitchenItemReadyAsync(itemId, ready, ct);
        });

        group.MapPut("/items/{id:guid}/sold-out", async Task<IResult> (
            Guid id,
            bool soldOut,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors,
            RestaurantService restaurant,
            CancellationToken ct) =>
        {
            if (await actors.ResolveAsync(user, ct) is null) return TypedResults.Unauthorized();
            return await restaurant.SetKitchenItemSoldOutAsync(id, soldOut, ct);
        });

        return routes;
    }
}
