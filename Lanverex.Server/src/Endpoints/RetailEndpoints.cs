/*
 * Registers the retail admin HTTP API under /api/retail. It covers a snapshot, saves for products,
 * collections, flash sales and discount codes, loyalty point accrual and redemption, and
 * price-rule create and update. Each handler first asks ActorResolver whether the caller holds
 * Retail, Restaurant or Admin access, the same three levels the restaurant routes accept. When the
 * caller does not, it throws UnauthorizedAccessException with the resolver's error. On success the
 * matching service method runs against the caller's account id.
 */
using System.Security.Claims;
using Lanverex.Application.Restaurant;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class RetailEndpoints
{
    public static IEndpointRouteBuilder MapRetailEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/retail");

        group.MapGet("/snapshot", (ClaimsPrincipal user, ActorResolver actors, RetailAdminService svc, CancellationToken ct) =>
        {
            var (ok, error, _) = actors.ResolveWithAccess(user, AccessLevels.Retail, AccessLevels.Restaurant, AccessLevels.Admin);
            // The account passed to the service is taken from the caller's claims via AccountId(),
            // never from the request, and the service is not called when the check fails.
            return ok ? svc.SnapshotAsync(user.AccountId(), ct) : throw new UnauthorizedAccessException(error);
        });

        group.MapPost("/products", (SaveRetailProductRequest request, ClaimsPrincipal user, ActorResolver actors, RetailAdminService svc, CancellationToken ct) =>
        {
            var (ok, error, _) = actors.ResolveWithAccess(user, AccessLevels.Retail, AccessLevels.Restaurant, AccessLevels.Admin);
            return ok ? svc.SaveProductAsync(user.AccountId(), request, ct) : throw new UnauthorizedAccessException(error);
        });

        group.MapPost("/collections", (SaveRetailCollectionRequest request, ClaimsPrincipal user, ActorResolver actors, RetailAdminService svc, CancellationToken ct) =>
        {
            var (ok, error, _) = actors.ResolveWithAccess(user, AccessLevels.Retail, AccessLevels.Restaurant, AccessLevels.Admin);
            return ok ? svc.SaveCollectionAsync(user.AccountId(), request, ct) : throw new UnauthorizedAccessException(error);
        });

        group.MapPost("/flash-sales", (SaveFlashSaleRequest request, ClaimsPrincipal user, ActorResolver actors, RetailAdminService svc, CancellationToken ct) =>
        {
            var (ok, error, _) = actors.ResolveWithAccess(user, AccessLevels.Retail, AccessLevels.Restaurant, AccessLevels.Admin);
            return ok ? svc.SaveFlashSaleAsync(user.AccountId(), request, ct) : throw new UnauthorizedAccessException(error);
        });

        group.MapPost("/discount-codes", (SaveDiscountCodeRequest request, ClaimsPrincipal user, ActorResolver actors, RetailAdminService svc, CancellationToken ct) =>
        {
            var (ok, error, _) = actors.ResolveWithAccess(user, AccessLevels.Retail, AccessLevels.Restaurant, AccessLevels.Admin);
            return ok ? svc.SaveDiscountCodeAsync(user.AccountId(), request, ct) : throw new UnauthorizedAccessException(error);
        });

        // Accrual and redemption go through RetailAdminService behind the same access check as the
        // catalogue saves, with no further permission tested at this layer.
        group.MapPost("/loyalty/accrual", (AccrualRequest request, ClaimsPrincipal user, ActorResolver actors, RetailAdminService svc, CancellationToken ct) =>
        {
            var (ok, error, _) = actors.ResolveWithAccess(user, AccessLevels.Retail, AccessLevels.Restaurant, AccessLevels.Admin);
            return ok ? svc.AccrueAsync(user.AccountId(), request, ct) : throw new UnauthorizedAccessException(error);
        });

        group.MapPost("/loyalty/redeem", (SavePointsRedemptionRequest request, ClaimsPrincipal user, ActorResolver actors, RetailAdminService svc, CancellationToken ct) =>
        {
            var (ok, error, _) = actors.ResolveWithAccess(user, AccessLevels.Retail, AccessLevels.Restaurant, AccessLevels.Admin);
            return ok ? svc.RedeemPointsAsync(user.AccountId(), request, ct) : throw new UnauthorizedAccessException(error);
        });

        // This handler takes RestaurantAdminService, not the RetailAdminService used above. A
        // price rule saved here goes through the same SavePriceRuleAsync call as one saved via
        // /api/restaurant/price-rules.
        group.MapPost("/price-rules", (SavePriceRuleRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
        {
            var (ok, error, _) = a.ResolveWithAccess(u, AccessLevels.Retail, AccessLevels.Restaurant, AccessLevels.Admin);
            return ok ? s.SavePriceRuleAsync(u.AccountId(), r, ct) : throw new UnauthorizedAccessException(error);
        });

        group.MapPut("/price-rules/{id}", (Guid id, SavePriceRuleRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
        {
            var (ok, error, _) = a.ResolveWithAccess(u, AccessLevels.Retail, AccessLevels.Restaurant, AccessLevels.Admin);
            // The record with expression replaces any Id in the body with the route id, and a
            // segment that is not a Guid fails binding before this code runs.
            return ok ? s.SavePriceRuleAsync(u.AccountId(), r with { Id = id }, ct) : throw new UnauthorizedAccessException(error);
        });

        // Returns the original builder, not the group, so chained calls map at the root rather
        // than under /api/retail.
        return app;
    }
}
