/*
 * Maps the waiter REST API onto ASP.NET Core minimal-API routes. Each handler first turns the
 * caller's claims into an actor through ActorResolver, then passes that actor and the bound
 * request data to one WaiterService or WaiterReportService method. The handler returns that
 * method's result as the response, except for table assignment. Management, PIN and transfer
 * routes go to WaiterService; tip payment and the date-range reports go to WaiterReportService.
 */
using Lanverex.Application.Restaurant;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

public static class WaiterEndpoints {
    /// <summary>
    /// An extension on the route builder, so startup code can register the whole group with one
    /// call; it must run before the app starts serving requests.
    /// </summary>
    public static IEndpointRouteBuilder MapWaitersApi(this IEndpointRouteBuilder endpoints) {
        // Every route below is served under api/v1/restaurant/waiters and listed under the Waiters
        // tag in the OpenAPI document. The service checks the permission of each call.
        var group = endpoints.MapGroup("api/v1/restaurant/waiters").WithTags("Waiters").RequireAuthorization();

        // The empty pattern binds to the group prefix itself. Claims, resolver, service and token
        // are all supplied by the framework or the container, so a call needs no body or query
        // values.
        group.MapGet("", async (
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors,
            WaiterService waiters,
            CancellationToken ct
        ) => {
            // The actor is resolved before the service runs, and each service call receives it.
            var actor = await actors.ResolveAsync(user, ct);
            return await waiters.GetAsync(actor, ct);
        })
            .WithName("GetWaiters");

        // Create and update share SaveAsync. This route passes null for the id, while the PUT
        // below passes the route id. Produces only adds the response type to the OpenAPI metadata.
        group.MapPost("", async (
            SaveWaiterRequest r,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            WaiterService s,
            CancellationToken ct
        ) => await s.SaveAsync(await a.ResolveAsync(u, ct), null, r, ct))
            .WithName("CreateWaiter")
            .Produces<WaiterDto>();

        // The guid constraint means a non-GUID segment matches no route and yields 404 rather than
        // a binding error.
        group.MapPut("{id:guid}", async (
            Guid id,
            SaveWaiterRequest r,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            WaiterService s,
            CancellationToken ct
        ) => await s.SaveAsync(await a.ResolveAsync(u, ct), id, r, ct))
            .WithName("SaveWaiter")
            .Produces<WaiterDto>();

        // The literal segment "pos" cannot collide with the id routes, because those carry a guid
        // constraint and sit on other verbs or paths.
        group.MapGet("pos", async (
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors,
            WaiterService waiters,
            CancellationToken ct
        ) => await waiters.GetForPosAsync(await actors.ResolveAsync(user, ct), ct))
            .WithName("GetPosWaiters");

        // The waiter id comes from the route and the PIN payload from the JSON body. The reply is
        // declared as WaiterOptionDto rather than the full WaiterDto.
        group.MapPost("{id:guid}/verify-pin", async (
            Guid id,
            VerifyWaiterPinRequest r,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            WaiterService s,
            CancellationToken ct
        ) => await s.VerifyPinAsync(await a.ResolveAsync(u, ct), id, r, ct))
            .WithName("VerifyWaiterPin")
            .Produces<WaiterOptionDto>();

        // Takes no route id, so the waiters involved come only from the request body.
        group.MapPost("transfer", async (
            TransferOrdersRequest request,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors,
            WaiterService waiters,
            CancellationToken ct
        ) => {
            var actor = await actors.ResolveAsync(user, ct);
            return await waiters.TransferAsync(actor, request, ct);
        })
            .WithName("TransferWaiterOrders");

        group.MapPut("tables", async (
            AssignTablesRequest r,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver a,
            WaiterService s,
            CancellationToken ct
        ) => {
            // The service's outcome is not passed back; a completed call always answers 204 with
            // no body.
            await s.AssignTablesAsync(await a.ResolveAsync(user, ct), r, ct);
            return Results.NoContent();
        })
            .WithName("AssignWaiterTables");

        group.MapGet("settings", async (
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors,
            WaiterService waiters,
            CancellationToken ct
        ) => {
            var actor = await actors.ResolveAsync(user, ct);
            return await waiters.GetSettingsAsync(actor, ct);
        })
            .WithName("GetWaiterSettings");

        // The settings DTO is used both as the GET response and as this PUT body.
        group.MapPut("settings", async (
            WaiterSettingsDto r,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver a,
            WaiterService s,
            CancellationToken ct
        ) => await s.SaveSettingsAsync(await a.ResolveAsync(user, ct), r, ct))
            .WithName("SaveWaiterSettings");

        // These four report routes have no WithName, so they carry no endpoint name for OpenAPI
        // operation ids or link generation.
        group.MapPost("tips/pay", async (PayTipsRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a,
            Lanverex.Application.Restaurant.WaiterReportService s, CancellationToken ct) =>
            await s.PayAsync(await a.ResolveAsync(u, ct), r, ct));

        // from and to are not in the pattern, so they bind from the query string. Being
        // non-nullable, a missing value fails binding with 400 before the handler runs.
        group.MapGet("performance", async (DateOnly from, DateOnly to, System.Security.Claims.ClaimsPrincipal u, ActorResolver a,
            Lanverex.Application.Restaurant.WaiterReportService s, CancellationToken ct) =>
            await s.GetPerformanceAsync(await a.ResolveAsync(u, ct), from, to, ct));

        // waiterId is nullable, so leaving it out of the query passes null to the service instead
        // of failing binding.
        group.MapGet("products", async (Guid? waiterId, DateOnly from, DateOnly to, System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a, Lanverex.Application.Restaurant.WaiterReportService s, CancellationToken ct) =>
            await s.GetProductsAsync(await a.ResolveAsync(u, ct), waiterId, from, to, ct));

        group.MapGet("tips", async (DateOnly from, DateOnly to, System.Security.Claims.ClaimsPrincipal u, ActorResolver a,
            Lanverex.Application.Restaurant.WaiterReportService s, CancellationToken ct) =>
            await s.GetSettlementAsync(await a.ResolveAsync(u, ct), from, to, ct));

        // Returns the outer builder, not the group, so further calls chain at the root level.
        return endpoints;
    }
}
