/*
 * Registers minimal-API routes for moving a restaurant table, opening a dining order and reading
 * one order back. Each handler resolves the calling actor from the request's claims first. It then
 * passes the actor's tenant, and the user id where one is needed, to an application service
 * together with the route or body values. The domain object the service returns is mapped to a
 * contract DTO for the response.
 */
using Lanverex.Application.Restaurant;
using Lanverex.Contracts;
using Lanverex.Domain.Restaurant;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class RestaurantEndpoints
{
    /// <summary>
    /// Returns the same builder it was given, so the caller can chain further mappings.
    /// </summary>
    public static IEndpointRouteBuilder MapRestaurantEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // ============ TABLES ============

        endpoints.MapPut("/api/tables/{id:guid}", async Task<TableDto>(
            Guid id,
            MoveTableRequest r,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            RestaurantAdminService s,
            CancellationToken ct) =>
        {
            // Resolving the actor comes first because the tenant and user ids for the service call
            // are taken from it, not from the request body.
            var actor = await a.ResolveFromClaimsAsync(u, ct);
            var t = await s.MoveTableAsync(
                new Domain.Common.TenantId(actor.TenantId),
                new Domain.Restaurant.TableId(id),
                r.X, r.Y, r.Width, r.Height, r.Shape,
                actor.UserId, ct
            );
            return RestaurantMappings.ToDto(t);
        })
        .WithName("MoveTable").WithTags("Restaurant");

        // ============ ORDERS ============

        endpoints.MapPost("/api/orders", async Task<DiningOrderDto>(
            OpenOrderRequest r,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            RestaurantService s,
            CancellationToken ct) =>
        {
            var actor = await a.ResolveFromClaimsAsync(u, ct);
            // Each optional id or amount in the request is wrapped in its typed value only when
            // present. For example, a null ShiftId passes through as null instead of a
            // CashSessionId.
            var o = await s.OpenOrderAsync(
                new Domain.Common.TenantId(actor.TenantId),
                BranchId: default,
                TableId: r.TableId is not null ? new Domain.Restaurant.TableId(r.TableId.Value) : null,
                SeatCount: r.SeatCount,
                ShiftId: r.ShiftId is not null ? new CashSessionId(r.ShiftId.Value) : null,
                OrderType: r.OrderType!,
                CustomerName: r.CustomerName,
                Phone: r.Phone,
                Address: r.Address,
                DeliveryZoneId: r.DeliveryZoneId is not null ? new DeliveryZoneId(r.DeliveryZoneId.Value) : null,
                DeliveryFeeCents: r.DeliveryFeeCents is not null ? new MoneyCents(r.DeliveryFeeCents.Value) : null,
                UserId: actor.UserId, ct
            );
            return RestaurantMappings.ToDto(o);
        })
        .WithName("OpenOrder").WithTags("Restaurant");

        endpoints.MapGet("/api/orders/{id:guid}", async Task<DiningOrderDto>(
            Guid id,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            RestaurantService s,
            CancellationToken ct) =>
        {
            var actor = await a.ResolveFromClaimsAsync(u, ct);
            // The order is looked up by its id within the caller's tenant, which comes from the
            // resolved actor.
            var o = await s.GetOrderAsync(new Domain.Common.TenantId(actor.TenantId), new DiningOrderId(id), ct);
            return RestaurantMappings.ToDto(o);
        })
        .WithName("GetOrder").WithTags("Restaurant");

        return endpoints;
    }
}
