/*
 * Registers inventory-operations HTTP endpoints on a route group for shortages, reorder
 * suggestions, transfers and stock counts. Each handler first resolves the tenant from the
 * caller's claims through ActorResolver, then hands the work to InventoryOpsService, so every
 * query is scoped to that tenant. Some handlers also take the warehouse and user from the claims
 * rather than from the request.
 */
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Retail;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

public static class InventoryOpsEndpoints
{
    /// <summary>
    /// Returns the same group it was given, so further mappings can be chained onto it.
    /// </summary>
    public static RouteGroupBuilder MapInventoryOpsEndpoints(this RouteGroupBuilder api)
    {
        // --------- SHORTAGES / REORDER ----------
        api.MapGet("/shortages", async (
            bool? pendingOnly,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            InventoryOpsService s,
            CancellationToken ct) =>
        {
            var tenantId = a.RequireTenantId(u);
            // An omitted pendingOnly becomes true, so callers get only pending shortages unless
            // they pass false explicitly.
            return await s.ListShortagesAsync(tenantId, pendingOnly ?? true, ct);
        });

        api.MapGet("/shortages/reorder-suggestions", async (
            Guid? warehouseId,
            bool? onlyBelowMin,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            InventoryOpsService s,
            CancellationToken ct) =>
        {
            var tenantId = a.RequireTenantId(u);
            // A null warehouseId is passed through unchanged, and an omitted onlyBelowMin defaults
            // to true.
            return await s.GetReorderSuggestionsAsync(tenantId, warehouseId, onlyBelowMin ?? true, ct);
        });

        // --------- TRANSFERS ----------
        api.MapGet("/transfer", async (
            Guid? id,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            InventoryOpsService s,
            CancellationToken ct) =>
        {
            var tenantId = a.RequireTenantId(u);
            // Because id is declared nullable, a missing query value produces a 400 from this
            // check rather than a binding failure.
            if (id is null) return Results.BadRequest();
            return Results.Ok(await s.GetTransferAsync(tenantId, id.Value, ct));
        });

        api.MapGet("/transfers", async (
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            InventoryOpsService s,
            CancellationToken ct) =>
        {
            var tenantId = a.RequireTenantId(u);
            return await s.ListTransfersAsync(tenantId, ct);
        });

        api.MapGet("/users/transfers/pending", async (
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            InventoryOpsService s,
            CancellationToken ct) =>
        {
            var tenantId = a.RequireTenantId(u);
            // The warehouse comes from the caller's claims, so a user cannot request notices for
            // another warehouse.
            var warehouseId = a.RequireWarehouseId(u);

            return await s.ListPendingTransferNoticesAsync(tenantId, warehouseId, ct);
        });

        // --------- COUNTS ----------
        api.MapGet("/counts", async (
            DateOnly? from,
            DateOnly? to,
            string? search,
            int? take,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            InventoryOpsService s,
            CancellationToken ct) =>
        {
            var tenantId = a.RequireTenantId(u);
            // All filters, including nulls, are forwarded as-is, so any defaults or limits come
            // from the service.
            return await s.ListCountsAsync(tenantId, from, to, search, take, ct);
        });

        api.MapPost("/counts", async (
            OpenCountRequest r,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            InventoryOpsService s,
            CancellationToken ct) =>
        {
            var tenantId = a.RequireTenantId(u);
            var userId = a.RequireUserId(u);
            // The warehouse and user are taken from the claims, not from the request body.
            var warehouseId = a.RequireWarehouseId(u);

            return await s.OpenCountAsync(tenantId, warehouseId, userId, r, ct);
        });

        return api;
    }
}
