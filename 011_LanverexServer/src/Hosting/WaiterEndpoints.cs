using Lanverex.Application.Restaurant;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Hosting;

public static class WaiterEndpoints {
    public static void MapWaiterEndpoints(this IEndpointRouteBuilder endpoints) {
        // Every route below is served under /api and listed under the Waiters tag in the OpenAPI
        // document.
        var group = endpoints.MapGroup("/api").WithTags("Waiters").WithOpenApi();

        group.MapGet("/waiters", async (
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors,
            WaiterService waiters,
            CancellationToken ct
        ) => {
            // The actor is resolved before the service runs, and each service call receives it.
            var actor = await actors.ResolveAsync(user, ct);
            return await waiters.GetPosWaitersAsync(actor, ct);
        })
            .WithName("GetPosWaiters")
            .WithSummary("Get waiters configured for the authenticated terminal's restaurant");

        // id is not in the route template, so Minimal APIs bind it from the query string
        // (?id=...). Being a non-nullable Guid, a missing or malformed value is rejected with 400
        // before the handler runs.
        group.MapPut("/waiters", async (
            Guid id,
            SaveWaiterRequest r,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            WaiterService s,
            CancellationToken ct
        ) => await s.SaveWaiterAsync(id, r, await a.ResolveAsync(u, ct),
            ct))
            .WithName("SaveWaiter")
            .WithSummary("Create or update a waiter")
            .Produces<WaiterDto>();

        // The guid constraint means a non-GUID segment matches no route and yields 404 rather than
        // a binding error.
        group.MapPost("/waiters/{id:guid}/verify-pin", async (
            Guid id,
            VerifyWaiterPinRequest r,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            WaiterService s,
            CancellationToken ct
        ) => await s.VerifyPinAsync(id, r, await a.ResolveAsync(u, ct),
            ct))
            .WithName("VerifyWaiterPin")
            .WithSummary("Verify a waiter's PIN")
            .Produces<WaiterOptionDto>();

        group.MapPost("/waiters/transfer-orders", async (
            TransferOrdersRequest request,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors,
            WaiterService waiters,
            CancellationToken ct
        ) => {
            var actor = await actors.ResolveAsync(user, ct);
            return await waiters.TransferOrdersAsync(request, actor, ct);
        })
            .WithName("TransferWaiterOrders");

        group.MapPut("/waiters/assign-tables", async (
            AssignTablesRequest r,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver a,
            WaiterService s,
            CancellationToken ct
        ) => {
            // The service's outcome is not passed back; a completed call always answers 204 with
            // no body.
            await s.AssignTablesAsync(r, await a.ResolveAsync(user, ct), ct);
            return Results.NoContent();
        })
            .WithName("AssignWaiterTables");

        group.MapGet("/waiter-settings", async (
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors,
            WaiterService waiters,
            CancellationToken ct
        ) => {
            var actor = await actors.ResolveAsync(user, ct);
            return await waiters.GetSettingsAsync(actor, ct);
        })
            .WithName("GetWaiterSettings");

        group.MapPut("/waiter-settings", async (
            WaiterSettingsDto r,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver a,
            WaiterService s,
            CancellationToken ct
        ) => await s.SaveSettingsAsync(r, await a.ResolveAsync(user, ct),
            ct))
            .WithName("SaveWaiterSettings");
    }
}
