/*
 * Registers the cash-register HTTP routes on a route group supplied by the caller, each one a thin
 * adapter over CashService. Every handler turns the request's ClaimsPrincipal into a user through
 * ActorResolver.UserOf. It passes that user, with the bound inputs, to one CashService method and
 * wraps the awaited result in a 200 response. Nothing here catches exceptions, so service failures
 * surface through the host's pipeline. The two save routes also pass ActorResolver.IsAdmin, which
 * leaves the permission decision to the service.
 */
using Lanverex.Application.Security;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Endpoints de caja: turno y movimientos.
/// </summary>
public static class CashEndpoints
{
    /// <summary>
    /// Paths are relative to the group, so any prefix, authorization or filters come from how the
    /// caller built it. The same group is returned so further mappings can chain.
    /// </summary>
    public static RouteGroupBuilder MapCash(this RouteGroupBuilder group)
    {
        group.MapGet("/register/status",
            async (System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct)
                => Results.Ok(await s.StatusAsync(a.UserOf(u), ct)));

        // OpenRegisterRequest is bound from the JSON body, and the CancellationToken is tied to
        // the client aborting the request.
        group.MapPost("/register/open",
            async (OpenRegisterRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct)
                => Results.Ok(await s.OpenAsync(a.UserOf(u), r, ct)));

        group.MapPost("/register/movements",
            async (CashMovementRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct)
                => Results.Ok(await s.ExecuteMovementAsync(a.UserOf(u), r, ct)));

        group.MapPost("/register/close",
            async (CloseRegisterRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct)
                => Results.Ok(await s.CloseAsync(a.UserOf(u), r, ct)));

        // registerId is read from the query string and is nullable, so leaving it out passes null
        // to ListMovementsAsync, which decides what a missing register means.
        group.MapGet("/register/movements",
            async (long? registerId, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct)
                => Results.Ok(await s.ListMovementsAsync(a.UserOf(u), registerId, ct)));

        group.MapGet("/cash/movement-codes",
            async (System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct)
                => Results.Ok(await s.ListMovementCodesAsync(a.UserOf(u), ct)));

        // Unlike the listing calls, the request comes before the user here. The admin flag is
        // worked out on each request from the same principal.
        group.MapPost("/cash/movement-codes",
            async (SaveCashConceptRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct)
                => Results.Ok(await s.SaveConceptAsync(r, a.UserOf(u), a.IsAdmin(u), ct)));

        group.MapGet("/cash/payment-methods",
            async (System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct)
                => Results.Ok(await s.ListPaymentMethodsAsync(a.UserOf(u), ct)));

        // Payment methods reuse SaveCashConceptRequest, the same body shape as movement codes.
        group.MapPost("/cash/payment-methods",
            async (SaveCashConceptRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct)
                => Results.Ok(await s.SavePaymentMethodAsync(r, a.UserOf(u), a.IsAdmin(u), ct)));

        group.MapGet("/cash/pos-devices",
            async (System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct)
                => Results.Ok(await s.ListPosDevicesAsync(a.UserOf(u), ct)));

        group.MapGet("/cash/exchange-rates",
            async (System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct)
                => Results.Ok(await s.ListExchangeRatesAsync(a.UserOf(u), ct)));

        group.MapGet("/registers/status",
            async (System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct)
                => Results.Ok(await s.ListRegisterStatusAsync(a.UserOf(u), ct)));

        // Every filter is an optional query parameter bound by name, and any that are left out
        // arrive as null. They are forwarded in the service's own order, with branchId moved ahead
        // of the date range.
        group.MapGet("/registers/report",
            async (DateOnly? from, DateOnly? to, Guid? registerId, bool? open, bool? onlyDifferences, string? user, int? take, Guid? branchId,
                   System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct)
                => Results.Ok(await s.ListSessionReportAsync(a.UserOf(u), branchId, from, to, registerId, open, onlyDifferences, user, take, ct)));

        group.MapGet("/branches/active",
            async (System.Security.Claims.ClaimsPrincipal u, ActorResolver a, CashService s, CancellationToken ct)
                => Results.Ok(await s.ListActiveBranchesAsync(a.UserOf(u), ct)));

        return group;
    }
}
