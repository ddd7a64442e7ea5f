/*
 * Registers minimal-API routes for retail administration (warehouses, registers, price lists,
 * exclusions, store links and store stock) and for mobile checkout. Each handler passes its work
 * to StoreService or CheckoutService. Admin write routes send the caller's tenant id from claims,
 * falling back to Guid.Empty, along with an actor string built by Actor. The mobile sale route
 * runs a fixed sequence: daily-cap check, license gate, request rebuild, fiscal-area resolution,
 * checkout, then SaleCommitted. The stock routes load the store first and take the tenant from
 * that store record.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Retail;
using Lanverex.Server.Auth;
using System.Linq;

namespace Lanverex.Server.Endpoints;

public static partial class RetailCompleteEndpoints
{
    public static void MapRetailCompleteEndpoints(this WebApplication app)
    {
        app.MapPut("/api/admin/warehouses/{id:guid}",
            async (Guid id, SaveWarehouseRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
                await s.UpdateWarehouseAsync(id, r, u.GetLafTenantId() ?? Guid.Empty, Actor(u, a), ct));

        app.MapGet("/api/admin/registers", async (StoreService s, CancellationToken ct) => await s.GetRegistersAsync(ct));
        app.MapPost("/api/admin/registers", async (SaveRegisterRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
            await s.CreateRegisterAsync(r, u.GetLafTenantId() ?? Guid.Empty, Actor(u, a), ct));
        app.MapPut("/api/admin/registers/{id:guid}", async (Guid id, SaveRegisterRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
            await s.UpdateRegisterAsync(id, r, u.GetLafTenantId() ?? Guid.Empty, Actor(u, a), ct));

        app.MapGet("/api/admin/price-lists", async (StoreService s, CancellationToken ct) => await s.GetPriceListsAsync(ct));
        app.MapPost("/api/admin/price-lists", async (SavePriceListRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
            await s.SavePriceListAsync(r, u.GetLafTenantId() ?? Guid.Empty, Actor(u, a), ct));
        // The plid from the path replaces any Id in the body through the with expression, so the
        // path decides which price list is saved.
        app.MapPut("/api/admin/stores/{id:guid}/price-lists/{plid:guid}", async (Guid id, Guid plid, SavePriceListRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
            await s.SavePriceListAsync(r with { Id = plid }, u.GetLafTenantId() ?? Guid.Empty, Actor(u, a), ct));
        app.MapPost("/api/admin/price-lists/{plid:guid}/exclusions", async (Guid plid, SavePriceListExclusionRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
            await s.SavePriceListExclusionAsync(plid, r, u.GetLafTenantId() ?? Guid.Empty, Actor(u, a), ct));
        app.MapPost("/api/admin/store-links", async (SaveStoreLinkRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
            await s.SaveStoreLinkAsync(r, u.GetLafTenantId() ?? Guid.Empty, Actor(u, a), ct));

        app.MapPost("/api/mobile/sales",
            async (MobileCheckoutRequest r, System.Security.Claims.ClaimsPrincipal u, CheckoutService checkout, ISaleResolvedFiscalAreaService areaSvc, Lanverex.Infrastructure.Services.TenantBillingGuard billing, CancellationToken ct) =>
            {
                var tenant = u.GetLafTenantId() ?? Guid.Empty;
                // Checks the tenant's daily cap for a sale at the current UTC time before the
                // license state is read.
                await billing.EnsureDailyCapAllowsSaleAtAsync(tenant, DateTime.UtcNow, ct);
                // The license state comes from the caller's claims at the current time. A state
                // that does not allow checkout ends the request with 403 and
                // BILLING_STATE_BLOCKED, and the sale is never attempted.
                if (!billing.IsCheckoutAllowedForBillingState(billing.ReadLicenseState(u, DateTime.UtcNow)))
                    return Normalize(Results.Json(new { Error = "BILLING_STATE_BLOCKED", Message = "Facturación deshabilitada por el estado de licencia actual." }, statusCode: StatusCodes.Status403Forbidden));
                var userId = u.GetLafUserId() ?? Guid.Empty;
                var orgId = u.GetLafOrganizationId() ?? Guid.Empty;
                // Server values replace the client's timestamp, draft flag, tenant and
                // organization. The lines are copied field by field into a new list of
                // MobileSaleLineRequest records.
                var r2 = r with { CreatedUtc = DateTime.UtcNow, Draft = false, StoreId = r.StoreId, TenantOrgId = orgId, TenantId = tenant, Lines = r.Lines.Select(l => new MobileSaleLineRequest(l.ClientLineId, l.ItemId, l.ItemType, l.ItemCode, l.ItemName, l.Quantity, l.UnitPriceFinal, l.TaxCode, l.VatRate, l.PriceListId, l.LineDiscountAmount, l.OrderNumber, l.OrderSequence, l.OrderLineNumber)).ToList() };
                // Only "paid" or "orderActive" keep their payments. Any other status, including
                // null, is checked out with an empty payment list.
                if (r.SaleStatus is not ("paid" or "orderActive"))
                    r2 = r2 with { Payments = [] };
                var areas = await areaSvc.ResolveAreasForMobileSaleAsync(r2, ct);
                var fiscalAreaJson = await billing.BuildResolvedSatFiscalAreaJsonAsync(tenant, areas, ct);
                var payResult = await checkout.CheckoutAsync(userId, tenant, orgId, r2, fiscalAreaJson, ct);
                // Unauthorized maps to 403 and Failed maps to 400. Otherwise a paid or orderActive
                // sale gets 200 and any other status gets 201; for example, a successful "draft"
                // status returns 201.
                var statusCode = payResult.Result == MobileSaleResult.Unauthorized ? 403 : payResult.Result == MobileSaleResult.Failed ? 400 : r.SaleStatus is "paid" or "orderActive" ? 200 : 201;
                // The reported status folds orderActive into "paid" and everything else into
                // "pending_close". It is set whatever the checkout result was.
                payResult = payResult with { AppliedServerSaleStatus = r.SaleStatus is "paid" or "orderActive" ? "paid" : "pending_close" };
                // Runs after every checkout, including ones mapped to 403 or 400.
                await billing.SaleCommitted(tenant, userId, ct);
                return Normalize(Results.Json(payResult, statusCode: statusCode));
            });

        app.MapGet("/api/admin/stores/{id:guid}/stock", async (Guid id, [FromQuery] Guid warehouseId, StoreService s, CancellationToken ct) =>
        {
            // The tenant for the stock query comes from the store found by the route id, not from
            // the caller's claims. warehouseId is read from the query string.
            var store = await s.GetStoreAsync(id);
            return await s.GetStockAsync(store.TenantId, id, warehouseId);
        });
        app.MapPost("/api/admin/stores/{id:guid}/stock/inbound", async (Guid id, WarehouseStockInboundRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
        {
            var store = await s.GetStoreAsync(id);
            return await s.InboundStockAsync(store.TenantId, store.Id, r, Actor(u, a), ct);
        });
    }
    /// <summary>
    /// Precedence is the claims user id, then the resolver's UserId, then the identity name, then
    /// the literal "admin".
    /// </summary>
    private static string Actor(System.Security.Claims.ClaimsPrincipal u, ActorResolver a) => (u.GetLafUserId() ?? a.UserId)?.ToString() ?? u.Identity?.Name ?? "admin";
}
