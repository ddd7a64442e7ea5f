/*
 * Exposes two restaurant admin read endpoints on route patterns the caller chooses; each handler
 * resolves the current actor from the request's ClaimsPrincipal and passes that id to
 * RestaurantAdminService.
 */
using System.Security.Claims;
using Lanverex.Application.Restaurant;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Restaurant;

public static class RestaurantEndpoints
{
    /// <summary>
    /// The framework binds the from and to dates from the route or query string, and this handler
    /// passes them on without checking them.
    /// </summary>
    public static RouteHandlerBuilder MapGetCourtesy(
        this IEndpointRouteBuilder endpoints, string pattern) =>
        endpoints.MapGet(pattern,
            (DateOnly from, DateOnly to, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
                s.GetOrderSummaryAsync(from, to, a.CurrentActorId(u), ct));

    public static RouteHandlerBuilder MapGetPairing(
        this IEndpointRouteBuilder endpoints, string pattern) =>
        endpoints.MapGet(pattern,
            (ClaimsPrincipal user, ActorResolver actorResolver, RestaurantAdminService svc, CancellationToken ct) =>
                svc.GetPairingAsync(actorResolver.CurrentActorId(user), ct));
}
