/*
 * Registers minimal-API routes under a per-restaurant group for listing and editing modifier
 * groups, stations, no-sale reasons and order types, plus a combined configuration read and a CSV
 * kitchen report. List routes call RestaurantAdminService directly with no owner check. Every
 * write and the report first ask RestaurantSaleEndpoints.GetOwnerAsync to resolve the caller as
 * owner of the route id, and return a forbid result when it yields null. POST passes null as the
 * item id and PUT passes the route id, so one Save method on the service covers both create and
 * update, while deletes map the service's boolean to 204 or 404.
 */
using Microsoft.AspNetCore.Mvc;
using Lanverex.Contracts;
using Lanverex.Application.Restaurant;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Restaurant admin / configuration endpoints. Mounted under /api/v1/restaurants/{id}.
/// Write operations require the owner.
/// </summary>
public static class RestaurantEndpoints
{
    /// <summary>
    /// Extension on the route builder; every route it adds hangs off the single group created
    /// below, so the handlers all share the restaurant id parameter named id.
    /// </summary>
    public static void MapRestaurantEndpoints(this IEndpointRouteBuilder app)
    {
        // The guid constraint means a non-GUID id never matches these routes, so no handler runs
        // and no owner lookup happens for it.
        var g = app.MapGroup("/api/v1/restaurants/{id:guid}");

        // ------------------------------------------------------------------ Modifier groups (Owner)
        g.MapGet("/modifier-groups", async (Guid id, RestaurantAdminService s, CancellationToken ct) =>
            Results.Ok(await s.ListModifierGroupsAsync(id, ct)));

        // Passing null as the item id is what makes this a create rather than an update in
        // SaveModifierGroupAsync.
        g.MapPost("/modifier-groups", async (Guid id, [FromBody] SaveModifierGroupRequest r,
            System.Security.Claims.ClaimsPrincipal u, Auth.ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
        {
            // Only the first tuple element is used; the second is discarded, so this handler
            // depends on nothing but whether an owner was resolved.
            var (o, _) = await RestaurantSaleEndpoints.GetOwnerAsync(id, u, a, s, ct);
            // The owner check runs before any write, so a non-owner never reaches the service's
            // save path.
            if (o is null) return Results.Forbid();
            return Results.Ok(await s.SaveModifierGroupAsync(id, null, r, ct));
        });
        // Same save call as the POST, but with the route's gid so the service updates that group.
        g.MapPut("/modifier-groups/{gid:guid}", async (Guid id, Guid gid, [FromBody] SaveModifierGroupRequest r,
            System.Security.Claims.ClaimsPrincipal u, Auth.ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            {
                var (o, _) = await RestaurantSaleEndpoints.GetOwnerAsync(id, u, a, s, ct);
                if (o is null) return Results.Forbid();
                return Results.Ok(await s.SaveModifierGroupAsync(id, gid, r, ct));
            });
        // A false result from the service becomes 404, a true one 204 with no body.
        g.MapDelete("/modifier-groups/{gid:guid}", async (Guid id, Guid gid, System.Security.Claims.ClaimsPrincipal u, Auth.ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
        { var (o, _) = await RestaurantSaleEndpoints.GetOwnerAsync(id, u, a, s, ct); if (o is null) return Results.Forbid(); return await s.DeleteModifierGroupAsync(id, gid, ct) ? Results.NoContent() : Results.NotFound(); });

        // ------------------------------------------------------------------ Stations
        g.MapGet("/stations", async (Guid id, RestaurantAdminService s, CancellationToken ct) =>
            Results.Ok(await s.ListStationsAsync(id, ct)));

        // Owner only.
        g.MapPut("/stations/{sid:guid}", async (Guid id, Guid sid, [FromBody] SaveStationRequest r,
            System.Security.Claims.ClaimsPrincipal u, Auth.ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
            {
                // Stations are only updated here, always addressed by an sid in the route, and
                // only after the same owner check as the other writes.
                var (o, _) = await RestaurantSaleEndpoints.GetOwnerAsync(id, u, a, s, ct);
                if (o is null) return Results.Forbid();
                return Results.Ok(await s.SaveStationAsync(id, sid, r, ct));
            });

        // ------------------------------------------------------------------ No-sale reasons (Owner)
        g.MapGet("/no-sale-reasons", async (Guid id, RestaurantAdminService s, CancellationToken ct) =>
            Results.Ok(await s.ListNoSaleReasonsAsync(id, ct)));
        // Null item id again selects create in SaveNoSaleReasonAsync.
        g.MapPost("/no-sale-reasons", async (Guid id, [FromBody] SaveNoSaleReasonRequest r, System.Security.Claims.ClaimsPrincipal u, Auth.ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
        { var (o, _) = await RestaurantSaleEndpoints.GetOwnerAsync(id, u, a, s, ct); if (o is null) return Results.Forbid(); return Results.Ok(await s.SaveNoSaleReasonAsync(id, null, r, ct)); });
        // The route's rid selects which reason is updated.
        g.MapPut("/no-sale-reasons/{rid:guid}", async (Guid id, Guid rid, [FromBody] SaveNoSaleReasonRequest r, System.Security.Claims.ClaimsPrincipal u, Auth.ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
        { var (o, _) = await RestaurantSaleEndpoints.GetOwnerAsync(id, u, a, s, ct); if (o is null) return Results.Forbid(); return Results.Ok(await s.SaveNoSaleReasonAsync(id, rid, r, ct)); });
        // The service's boolean decides 204 versus 404.
        g.MapDelete("/no-sale-reasons/{rid:guid}", async (Guid id, Guid rid, System.Security.Claims.ClaimsPrincipal u, Auth.ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
        { var (o, _) = await RestaurantSaleEndpoints.GetOwnerAsync(id, u, a, s, ct); if (o is null) return Results.Forbid(); return await s.DeleteNoSaleReasonAsync(id, rid, ct) ? Results.NoContent() : Results.NotFound(); });

        // ------------------------------------------------------------------ Order types (Owner)
        g.MapGet("/order-types", async (Guid id, RestaurantAdminService s, CancellationToken ct) =>
            Results.Ok(await s.ListOrderTypesAsync(id, ct)));
        // Null item id selects create in SaveOrderTypeAsync.
        g.MapPost("/order-types", async (Guid id, [FromBody] SaveOrderTypeRequest r, System.Security.Claims.ClaimsPrincipal u, Auth.ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
        { var (o, _) = await RestaurantSaleEndpoints.GetOwnerAsync(id, u, a, s, ct); if (o is null) return Results.Forbid(); return Results.Ok(await s.SaveOrderTypeAsync(id, null, r, ct)); });
        // The route's tid selects which order type is updated.
        g.MapPut("/order-types/{tid:guid}", async (Guid id, Guid tid, [FromBody] SaveOrderTypeRequest r, System.Security.Claims.ClaimsPrincipal u, Auth.ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
        { var (o, _) = await RestaurantSaleEndpoints.GetOwnerAsync(id, u, a, s, ct); if (o is null) return Results.Forbid(); return Results.Ok(await s.SaveOrderTypeAsync(id, tid, r, ct)); });
        // The service's boolean decides 204 versus 404.
        g.MapDelete("/order-types/{tid:guid}", async (Guid id, Guid tid, System.Security.Claims.ClaimsPrincipal u, Auth.ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
        { var (o, _) = await RestaurantSaleEndpoints.GetOwnerAsync(id, u, a, s, ct); if (o is null) return Results.Forbid(); return await s.DeleteOrderTypeAsync(id, tid, ct) ? Results.NoContent() : Results.NotFound(); });

        // ------------------------------------------------------------------ Configuration dump (Authenticated)
        // Consolidated read of the full configuration graph in one round-trip.
        g.MapGet("/full-config", async (Guid id, RestaurantAdminService s, Lanverex.Application.Countries.FullRestaurantConfigQueryService cfg, CancellationToken ct) =>
        {
            // A null result ends the request with 404 before any of the four list queries run.
            var result = await cfg.GetAsync(id, ct);
            if (result is null) return Results.NotFound();
            var (restaurant, regions) = result.Value;
            // The lists are awaited one after another, so the response waits for all four reads in
            // sequence.
            var groups = await s.ListModifierGroupsAsync(id, ct);
            var stations = await s.ListStationsAsync(id, ct);
            var reasons = await s.ListNoSaleReasonsAsync(id, ct);
            var types = await s.ListOrderTypesAsync(id, ct);
            // The anonymous object's property names become the JSON keys clients read, so renaming
            // them changes the response shape.
            return Results.Ok(new { restaurant, modifierGroups = groups, stations, noSaleReasons = reasons, orderTypes = types, regions });
        });

        // ------------------------------------------------------------------ Kitchen consumption report (CSV)
        // Owner-only; returns the prepared kitchen items per period as a file download.
        g.MapGet("/kitchen-report.csv", async (Guid id, DateTime? fromUtc, DateTime? toUtc, System.Security.Claims.ClaimsPrincipal u, Auth.ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
        {
            var (o, _) = await RestaurantSaleEndpoints.GetOwnerAsync(id, u, a, s, ct);
            if (o is null) return Results.Forbid();
            // Default range is the last seven calendar days including today: at 15:00 on day 10
            // UTC, from is day 4 at 00:00 and to (next line) is day 11 at 00:00.
            var f = fromUtc ?? DateTime.UtcNow.Date.AddDays(-6);
            var t = toUtc   ?? DateTime.UtcNow.Date.AddDays(1);
            var csv = await s.BuildKitchenReportCsvAsync(id, f, t, ct);
            // The download name carries only the start date, and Encoding.UTF8.GetBytes writes no
            // byte-order mark, so the charset travels only in the content type.
            return Results.File(System.Text.Encoding.UTF8.GetBytes(csv), "text/csv; charset=utf-8", $"consumo-cocina_{f:yyyy-MM-dd}.csv");
        });
    }
}
