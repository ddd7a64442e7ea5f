/*
 * Exposes coupon listing, lookup and upsert on a route group. Each call resolves the calling user
 * from the request principal, delegates to CouponService and returns the result in a 200 response.
 */
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class OfferEndpoints
{
    public static RouteGroupBuilder MapOffers(this RouteGroupBuilder group)
    {
        group.MapGet("/cupones", async (System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CouponService s, CancellationToken ct)
            => Results.Ok(await s.ListAsync(a.UserOf(u), ct)));
        // The guid route constraint means a request with a non-GUID id does not match this route,
        // so GetAsync only receives parsed values.
        group.MapGet("/cupones/{id:guid}", async (Guid id, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CouponService s, CancellationToken ct)
            => Results.Ok(await s.GetAsync(id, a.UserOf(u), ct)));
        group.MapPost("/cupones", async (SaveCouponRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CouponService s, CancellationToken ct)
            => Results.Ok(await s.UpsertAsync(r, a.UserOf(u), ct)));
        return group;
    }
}
