using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Retail;

/// <summary>
/// Retail REST editability: coupons, sellers, currency rates.
/// Same auth pattern as the POS REST surface — the user session plus the acting
/// node's license certificate — with administrator (Manage Users) rights enforced
/// by the services. GET endpoints are reads; saves return the saved record.
/// </summary>
public static class RetailEndpoints
{
    /// <summary>
    /// Every handler runs RetailAccess.ReadAsync before calling the service, so the access check
    /// always comes before any read or save. The node id from the resolver scopes every call.
    /// </summary>
    public static void MapRetailEndpoints(this WebApplication app)
    {
        app.MapGet("/api/coupons", async (ClaimsPrincipal u, ActorResolver a, CouponService s, CancellationToken ct) =>
        {
            await RetailAccess.ReadAsync(u, a, s, ct);
            return Results.Ok(await s.ListAsync(RetailAccess.NodeId(a), ct));
        });

        app.MapPost("/api/coupons/sync", async (SaveCouponRequest r, ClaimsPrincipal u, ActorResolver a, CouponService s, CancellationToken ct) =>
        {
            await RetailAccess.ReadAsync(u, a, s, ct);   // rights are re-checked (admin) inside SaveAsync
            return await s.SaveAsync(RetailAccess.NodeId(a), r, ct);
        });

        app.MapGet("/api/sellers", async (ClaimsPrincipal u, ActorResolver a, SellerService s, CancellationToken ct) =>
        {
            await RetailAccess.ReadAsync(u, a, s, ct);
            // Seller and currency lists are returned as the service produces them. Coupon lists
            // and goals are wrapped in Results.Ok here instead.
            return await s.ListSellersAsync(RetailAccess.NodeId(a), ct);
        });

        app.MapPost("/api/sellers/sync", async (SaveSellerRequest r, ClaimsPrincipal u, ActorResolver a, SellerService s, CancellationToken ct) =>
        {
            await RetailAccess.ReadAsync(u, a, s, ct);
            return await s.SaveAsync(RetailAccess.NodeId(a), r, ct);
        });

        // Because of the guid constraint, an id that is not a GUID does not match this route and
        // never reaches the handler.
        app.MapGet("/api/sellers/{id:guid}/goals", async (Guid id, ClaimsPrincipal u, ActorResolver a, SellerService s, CancellationToken ct) =>
        {
            await RetailAccess.ReadAsync(u, a, s, ct);
            return Results.Ok(await s.GetGoalsAsync(RetailAccess.NodeId(a), id, ct));
        });

        app.MapPost("/api/sellers/goals/sync", async (SaveSellerGoalsRequest r, ClaimsPrincipal u, ActorResolver a, SellerService s, CancellationToken ct) =>
        {
            await RetailAccess.ReadAsync(u, a, s, ct);
            return await s.SaveGoalsAsync(RetailAccess.NodeId(a), r, ct);
        });

        app.MapGet("/api/currencies", async (ClaimsPrincipal u, ActorResolver a, ExchangeRateService s, CancellationToken ct) =>
        {
            await RetailAccess.ReadAsync(u, a, s, ct);
            return await s.ListAsync(RetailAccess.NodeId(a), ct);
        });
    }
}
