/*
 * Registers the restaurant admin HTTP API under /api/restaurant. It covers a snapshot read, saves
 * for menu items, combos, happy-hour rules, price rules and reservations, and a reservation
 * listing by date. Every handler takes the same path: ActorResolver checks the caller's claims
 * against the Restaurant, Retail or Admin access levels. Only on success is RestaurantAdminService
 * called with the account id taken from those claims. On failure the handler throws
 * UnauthorizedAccessException carrying the resolver's error instead of returning a result.
 */
using System.Security.Claims;
using Lanverex.Application.Restaurant;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class RestaurantEndpoints
{
    /// <summary>
    /// Extension on the route builder that returns the same builder, so startup code can chain
    /// further mappings.
    /// </summary>
    public static IEndpointRouteBuilder MapRestaurantEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/restaurant");

        group.MapGet("/snapshot", (ClaimsPrincipal user, ActorResolver actors, RestaurantAdminService svc, CancellationToken ct) =>
        {
            // The third tuple element is discarded, and only the pass/fail flag and the error
            // message are used.
            var (ok, error, _) = actors.ResolveWithAccess(user, AccessLevels.Restaurant, AccessLevels.Retail, AccessLevels.Admin);
            // The throw expression means the service is never reached when access is denied, and
            // the account id always comes from the caller's claims rather than the request.
            return ok ? svc.Snapshot(user.AccountId(), ct) : throw new UnauthorizedAccessException(error);
        });

        group.MapPost("/menu/items", (SaveMenuItemRequest request, ClaimsPrincipal user, ActorResolver actors, RestaurantAdminService svc, CancellationToken ct) =>
        {
            var (ok, error, _) = actors.ResolveWithAccess(user, AccessLevels.Restaurant, AccessLevels.Retail, AccessLevels.Admin);
            return ok ? svc.SaveMenuItemAsync(user.AccountId(), request, ct) : throw new UnauthorizedAccessException(error);
        });

        group.MapPost("/combos", (SaveComboRequest request, ClaimsPrincipal user, ActorResolver actors, RestaurantAdminService svc, CancellationToken ct) =>
        {
            var (ok, error, _) = actors.ResolveWithAccess(user, AccessLevels.Restaurant, AccessLevels.Retail, AccessLevels.Admin);
            return ok ? svc.SaveComboAsync(user.AccountId(), request, ct) : throw new UnauthorizedAccessException(error);
        });

        group.MapPost("/happy-hour", (SaveHappyHourRuleRequest request, ClaimsPrincipal user, ActorResolver actors, RestaurantAdminService svc, CancellationToken ct) =>
        {
            var (ok, error, _) = actors.ResolveWithAccess(user, AccessLevels.Restaurant, AccessLevels.Retail, AccessLevels.Admin);
            return ok ? svc.SaveHappyHourRuleAsync(user.AccountId(), request, ct) : throw new UnauthorizedAccessException(error);
        });

        group.MapPost("/price-rules", (SavePriceRuleRequest request, ClaimsPrincipal user, ActorResolver actors, RestaurantAdminService svc, CancellationToken ct) =>
        {
            var (ok, error, _) = actors.ResolveWithAccess(user, AccessLevels.Restaurant, AccessLevels.Retail, AccessLevels.Admin);
            return ok ? svc.SavePriceRuleAsync(user.AccountId(), request, ct) : throw new UnauthorizedAccessException(error);
        });

        group.MapPut("/price-rules/{id}", (Guid id, SavePriceRuleRequest r, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
        {
            var (ok, error, _) = a.ResolveWithAccess(u, AccessLevels.Restaurant, AccessLevels.Retail, AccessLevels.Admin);
            // The with expression copies the body with Id replaced by the route id, so the Guid in
            // the URL overrides any Id sent in the body; the POST route above passes the body's Id
            // unchanged.
            return ok ? s.SavePriceRuleAsync(u.AccountId(), r with { Id = id }, ct) : throw new UnauthorizedAccessException(error);
        });

        group.MapPost("/reservations", (SaveReservationRequest request, ClaimsPrincipal user, ActorResolver actors, RestaurantAdminService svc, CancellationToken ct) =>
        {
            var (ok, error, _) = actors.ResolveWithAccess(user, AccessLevels.Restaurant, AccessLevels.Retail, AccessLevels.Admin);
            return ok ? svc.SaveReservationAsync(user.AccountId(), request, ct) : throw new UnauthorizedAccessException(error);
        });

        // date has no route placeholder, so minimal API binding reads it from the query string,
        // and a missing or unparseable value is rejected before the handler runs.
        group.MapGet("/reservations", (DateOnly date, ClaimsPrincipal u, ActorResolver a, RestaurantAdminService s, CancellationToken ct) =>
        {
            var (ok, error, _) = a.ResolveWithAccess(u, AccessLevels.Restaurant, AccessLevels.Retail, AccessLevels.Admin);
            return ok ? s.ListReservationsAsync(u.AccountId(), date, ct) : throw new UnauthorizedAccessException(error);
        });

        return app;
    }
}
