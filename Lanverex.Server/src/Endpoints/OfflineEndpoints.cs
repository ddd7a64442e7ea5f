/*
 * Exposes the offline held-sales routes: one lists held sales and one records how a held sale was
 * resolved. Neither handler checks a site scope, and the list route takes no user at all.
 */
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using System.Security.Claims;

namespace Lanverex.Server.Endpoints;

// Endpoints de ventas en espera offline del servidor.
public static class OfflineEndpoints
{
    // Ventas en espera offline: listar las pendientes y marcar una resuelta.
    public static RouteGroupBuilder MapOffline(this RouteGroupBuilder group)
    {
        var offline = group.MapGroup("/offline");

        offline.MapGet(
            "/hold-sales",
            async ([FromQuery] bool pendingOnly, OfflineSalesService offline, CancellationToken ct) =>
            {
                // Because pendingOnly is a non-nullable bool, a request without it fails parameter
                // binding with a 400 before this code runs.
                return await offline.GetHeldSalesAsync(pendingOnly, ct);
            });

        offline.MapPut(
            "/hold-sales/{id:guid}/resolution",
            async (
                Guid id,
                ResolveOfflineHeldRequest request,
                ClaimsPrincipal user,
                ActorResolver actor,
                OfflineSalesService offline,
                CancellationToken ct) =>
            {
                // Only the ticket id and description from the body, plus the caller's resolved
                // name, are passed to the service.
                return await offline.ResolveHeldSaleAsync(id, request.ResolutionTicketId, request.ResolutionDescription, new Actor(actor.ResolveName(user)));
            });

        return group;
    }
}
