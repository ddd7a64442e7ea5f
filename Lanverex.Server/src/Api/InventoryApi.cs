/*
 * Registers the inventory HTTP endpoints on a route group: a purchases subgroup plus stock and
 * next-number lookups, all under the "Pos" authorization policy. Most handlers first turn the
 * caller's claims into a tenant and actor through ActorResolver, then pass them to
 * InventoryService.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using System.Security.Claims;

namespace Lanverex.Server.Api;

/// <summary>Purchases and current stock.</summary>
public static class InventoryApi
{
    public static RouteGroupBuilder MapInventoryApi(this RouteGroupBuilder g)
    {
        // Authorization set on the subgroup covers every route PurchaseRoutes adds, which is why
        // those handlers don't call RequireAuthorization themselves.
        var purchases = g.MapGroup("/purchases").RequireAuthorization("Pos");
        PurchaseRoutes(purchases);

        g.MapGet("/stock", async (string? search, Guid? categoryId, Guid? branchId, bool? onlyWithStock, int? skip, int? take, ClaimsPrincipal user, ActorResolver actors, InventoryService inv, CancellationToken ct) =>
        {
            var (tenant, self) = await actors.ResolveAsync(user, ct);
            // The caller's own branch is passed separately from the query's branchId. Omitted
            // paging and filter values default to skip 0, take 200 and no stock-only filter.
            return await inv.GetStockMatrixAsync(tenant, self?.BranchId, search, categoryId, branchId, onlyWithStock ?? false, skip ?? 0, take ?? 200, ct);
        }).RequireAuthorization("Pos");

        // No actor is resolved here, so the service gets no tenant or branch.
        g.MapGet("/next-number", (InventoryService inv, CancellationToken ct) => inv.GetNextPurchaseNumberAsync(ct)).RequireAuthorization("Pos");
        return g;
    }

    private static void PurchaseRoutes(RouteGroupBuilder purchases)
    {
        purchases.MapGet("/", async (ClaimsPrincipal user, ActorResolver actors, InventoryService inv, CancellationToken ct) =>
        {
            var (tenant, self) = await actors.ResolveAsync(user, ct);
            // A caller without a branch passes null, so the listing is narrowed only by tenant.
            return await inv.ListPurchasesAsync(tenant, self?.BranchId, ct);
        });

        purchases.MapGet("/{id:guid}", async (Guid id, ClaimsPrincipal user, ActorResolver actors, InventoryService inv, CancellationToken ct) =>
        {
            var (tenant, _) = await actors.ResolveAsync(user, ct);
            // The :guid constraint means non-GUID ids never reach this handler.
            return await inv.GetPurchaseAsync(tenant, id, ct);
        });

        purchases.MapPost("/", async (FullPurchaseRequest request, ClaimsPrincipal user, ActorResolver actors, InventoryService inv, OperationKeys operationKeys, CancellationToken ct) =>
        {
            var (tenant, self) = await actors.ResolveAsync(user, ct);
            // Throwing BadHttpRequestException makes the framework answer with a 400 status.
            if (self is null || tenant is not Guid t) throw new BadHttpRequestException("Unknown actor.");
            // The actor's branch wins over the request's. For example, an actor with branch A
            // posting branch B creates the purchase in A; request.BranchId is used only when the
            // actor has none.
            var created = await operationKeys.RunAsync(tenant, self.Id, OperationScopes.PurchaseCreate, ct,
                _ => inv.CreatePurchaseAsync(t, request with { BranchId = self.BranchId ?? request.BranchId }, ct));
            return created;
        });
    }
}
