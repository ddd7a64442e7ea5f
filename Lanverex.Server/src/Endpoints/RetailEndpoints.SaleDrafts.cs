/*
 * Registers authenticated HTTP endpoints for sale drafts and coupons. Each handler reads the
 * caller's tenant and user from claims and passes the work to PosService or CouponService. Listing
 * drafts and listing coupons also resolve the actor, whose warehouse narrows the results. Line
 * removal, discounts and coupons return the service's result unchanged, while adding and updating
 * lines always answer 204.
 */
using Lanverex.Application.Restaurant;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using System.Security.Claims;

namespace Lanverex.Server.Endpoints;

public static class RetailEndpoints
{
    public static IEndpointRouteBuilder MapRetailEndpoints(this IEndpointRouteBuilder app)
    {
        // ---- Drafts ----
        var g = app.MapGroup("/sale/drafts").RequireAuthorization();

        g.MapGet("/", async (
            Guid? warehouseId, DateTimeOffset? from, DateTimeOffset? to,
            ClaimsPrincipal u, ActorResolver actors, PosService s, CancellationToken ct) =>
        {
            var (tenant, _) = Require(u);
            var r = await actors.ResolveAsync(u, ct);
            // The actor's own warehouse wins over the query value, then a forced warehouse does.
            // The caller's warehouseId is used only when both are null, so an actor bound to
            // warehouse Y who asks for X still gets Y's drafts.
            if (r.WarehouseId is not null) warehouseId = r.WarehouseId;
            else if (r.ForcedWarehouseId is not null) warehouseId = r.ForcedWarehouseId;
            return Results.Ok(await s.ListPendingAsync(tenant, warehouseId, from, to, ct));
        }).WithName("ListPendingDrafts");

        // No actor is resolved here, so only the tenant scopes the lookup. Require still throws if
        // the user id claim is missing.
        g.MapGet("/{id:guid}", async (Guid id, ClaimsPrincipal u, PosService s, CancellationToken ct) =>
            Results.Ok(await s.GetDraftAsync(id, Require(u).tenantId, ct))).WithName("GetDraft");

        g.MapPost("/", async (
            SaleDraftCreateRequest r, ClaimsPrincipal u, ActorResolver actors, PosService s, CancellationToken ct) =>
        {
            var (tenant, _) = Require(u);
            var a = await actors.ResolveAsync(u, ct);
            return Results.Ok(await s.CreateDraftAsync(tenant, r, a, ct));
        }).WithName("CreateDraft");

        g.MapPost("/{id:guid}/lines", async (
            Guid id, SaleDraftAddLineRequest r, ClaimsPrincipal u, PosService s, CancellationToken ct) =>
        {
            var (tenant, userId) = Require(u);
            await s.AddLineAsync(id, tenant, r, userId, ct);
            return Results.NoContent();
        }).WithName("AddDraftLine");

        // This route carries no draft id, so only lineId and the tenant identify the line sent to
        // the service.
        g.MapPut("/lines/{lineId:guid}", async (
            Guid lineId, SaleDraftUpdateLineRequest r, ClaimsPrincipal u, PosService s, CancellationToken ct) =>
        {
            var (tenant, userId) = Require(u);
            await s.UpdateLineAsync(lineId, tenant, r, userId, ct);
            return Results.NoContent();
        }).WithName("UpdateDraftLine");

        g.MapDelete("/{id:guid}/lines/{lineId:guid}", async (
            Guid id, Guid lineId, Guid? authorizationId, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
        {
            var (tenant, userId) = Require(u);
            var actor = await a.ResolveAsync(u, ct);
            // The optional authorizationId query value is passed along with the resolved actor and
            // the user id.
            return await s.RemoveLineAsync(id, lineId, tenant, actor, authorizationId, userId, ct);
        }).WithName("RemoveDraftLine");

        g.MapPut("/{id:guid}/discount", async (
            Guid id, TotalDiscountRequest r, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
        {
            var (tenant, userId) = Require(u);
            var actor = await a.ResolveAsync(u, ct);
            return await s.ApplyTotalDiscountAsync(id, tenant, r, actor, userId, ct);
        }).WithName("SetDraftTotalDiscount");

        g.MapPut("/{id:guid}/coupon", async (
            Guid id, ApplyCouponRequest r, ClaimsPrincipal u, ActorResolver a, PosService s, CancellationToken ct) =>
        {
            var (tenant, userId) = Require(u);
            var actor = await a.ResolveAsync(u, ct);
            return await s.ApplyCouponAsync(id, tenant, r, actor, userId, ct);
        }).WithName("ApplyDraftCoupon");


        // The empty prefix puts /coupons at the root while still requiring authorization.
        var c = app.MapGroup("").RequireAuthorization();
        c.MapGet("/coupons", async (
            ClaimsPrincipal u, ActorResolver actors, CouponService coupons, CancellationToken ct) =>
        {
            var (tenant, _) = Require(u);
            var r = await actors.ResolveAsync(u, ct);
            // Validity is checked against today's UTC date, not local time.
            IReadOnlyList<CouponDto> result = await coupons.FindValidAsync(tenant, DateOnly.FromDateTime(DateTime.UtcNow), ct);
            // Only actors with a warehouse get filtered. Coupons with no warehouse apply
            // everywhere, so an actor in W keeps coupons for null and for W but loses one for V.
            // ForcedWarehouseId is not consulted here.
            if (r.WarehouseId is Guid wh)
                result = result.Where(c => c.WarehouseId == null || c.WarehouseId == wh).ToList();
            return result;
        }).WithName("ListApplicableCoupons");
        return app;
    }

    /// <summary>
    /// A missing tenant or user claim throws InvalidOperationException. A claim that is not a GUID
    /// makes Guid.Parse throw FormatException.
    /// </summary>
    private static (Guid tenantId, Guid userId) Require(ClaimsPrincipal u)
    {
        var t = u.FindFirst(ApiKeyMiddleware.TenantClaim)?.Value
            ?? throw new InvalidOperationException("missing tenant");
        var raw = u.FindFirstValue(ClaimTypes.NameIdentifier)
            ?? throw new InvalidOperationException("missing user id");
        return (Guid.Parse(t), Guid.Parse(raw));
    }
}
