/*
 * Maps the retail operations HTTP API for branch stock transfers, purchase orders, salon tables
 * and product specs onto minimal API routes. Every handler turns the request's optional
 * ClaimsPrincipal into an actor through ActorResolver.FromPrincipal and passes it, with the route,
 * query or body values, to one InventoryOpsService call. Only the receive, cancel and report
 * routes for transfers turn an InvalidOperationException into a 409 Conflict carrying the message.
 * The other routes let exceptions propagate.
 */
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

/// <summary>Stock transfers between branches, purchase orders, tables and product specs & recipes.</summary>
public static class RetailOpsEndpoints
{
    /// <summary>
    /// Extension method that only registers routes. Actor resolution and the service call happen on
    /// each request, not at registration.
    /// </summary>
    public static void MapRetailOpsEndpoints(this WebApplication app)
    {
        // ----- Transfers -----------------------------------------------

        app.MapGet("/api/transfers", (int? take, DateOnly? from, DateOnly? to, string? search,
            System.Security.Claims.ClaimsPrincipal? u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            s.ListTransfersAsync(a.FromPrincipal(u), take ?? 200, from, to, search, ct));

        // The service result is returned as is, so an InvalidOperationException here is not turned
        // into a 409 as it is on the receive and cancel routes.
        app.MapPost("/api/transfers", (TransferRequest r, System.Security.Claims.ClaimsPrincipal? u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            s.CreateTransferAsync(a.FromPrincipal(u), r, ct));

        // The {id:long} constraint means an id that is not a whole number, such as "abc", matches
        // no route instead of reaching the handler.
        app.MapPost("/api/transfers/{id:long}/receive", async (long id, System.Security.Claims.ClaimsPrincipal? u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
        {
            // Only InvalidOperationException is caught. Any other exception from the service
            // propagates past this handler.
            try { return Results.Ok(await s.ReceiveTransferAsync(a.FromPrincipal(u), id, ct)); }
            catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
        });

        // Cancelling follows the same pattern as receiving: 200 with the service result, or 409
        // with { error } on InvalidOperationException.
        app.MapPost("/api/transfers/{id:long}/cancel", async (long id, System.Security.Claims.ClaimsPrincipal? u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
        {
            // The exception message is returned to the client as the error property of the
            // conflict body.
            try { return Results.Ok(await s.CancelTransferAsync(a.FromPrincipal(u), id, ct)); }
            catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
        });

        // Reports a problem with a received transfer.
        app.MapPost("/api/transfers/{id:long}/reports", async (long id, TransferProblemReport r, System.Security.Claims.ClaimsPrincipal? u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
        {
            // The service's return value is wrapped so the response body has the shape { "notice":
            // value }.
            try { return Results.Ok(new { notice = await s.ReportTransferProblemAsync(a.FromPrincipal(u), id, r, ct) }); }
            catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
        });

        // List transfer notices visible to the caller.
        app.MapGet("/api/transfers/reports", (System.Security.Claims.ClaimsPrincipal? u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            s.TransferNoticesAsync(a.FromPrincipal(u), ct));

        // ----- Purchase orders -----------------------------------------

        app.MapGet("/api/purchase-orders", (bool? openOnly, DateOnly? from, DateOnly? to, string? search, int? take,
            System.Security.Claims.ClaimsPrincipal? u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            s.ListPurchaseOrdersAsync(a.FromPrincipal(u), openOnly ?? true, from, to, search, take ?? 500, ct));

        // Saving has no conflict mapping, so service failures propagate.
        app.MapPost("/api/purchase-orders", (SavePurchaseOrderRequest r, System.Security.Claims.ClaimsPrincipal? u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            s.SavePurchaseOrderAsync(a.FromPrincipal(u), r, ct));

        // ----- Tables (salon mode) -------------------------------------

        app.MapGet("/api/tables", async (int? branchId, System.Security.Claims.ClaimsPrincipal? u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            Results.Ok(await s.ListTablesAsync(a.FromPrincipal(u), branchId, ct)));

        // The body binds to SaveTabletDto and the saved result is returned with a 200.
        app.MapPost("/api/tables", async (SaveTabletDto r, System.Security.Claims.ClaimsPrincipal? u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            Results.Ok(await s.SaveTableAsync(a.FromPrincipal(u), r, ct)));

        // ----- Product specs / recipes (BOMs) --------------------------

        app.MapGet("/api/product-specs", async (int? branchId, System.Security.Claims.ClaimsPrincipal? u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            Results.Ok(await s.ListProductSpecsAsync(a.FromPrincipal(u), branchId, ct)));

        // As with tables, the result is wrapped explicitly in Results.Ok.
        app.MapPost("/api/product-specs", async (SaveProductSpecRequest r, System.Security.Claims.ClaimsPrincipal? u, ActorResolver a, InventoryOpsService s, CancellationToken ct) =>
            Results.Ok(await s.SaveProductSpecAsync(a.FromPrincipal(u), r, ct)));
    }
}
