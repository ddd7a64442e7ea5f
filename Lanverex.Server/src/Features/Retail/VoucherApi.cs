/*
 * Exposes voucher creation (POST) and a filtered, paged listing (GET) under /retail/vouchers. Both
 * handlers first resolve an actor from the signed-in user and a warehouse id, then pass that actor
 * with the request data to InventoryVoucherService.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using System.Security.Claims;

namespace Lanverex.Server.Features.Retail;

public static class VoucherApi
{
    public static RouteGroupBuilder MapVoucherEndpoints(this RouteGroupBuilder api)
    {
        var group = api.MapGroup("/retail/vouchers");
        group.MapPost("/", CreateAsync);
        group.MapGet("/", ListAsync);
        return api;
    }

    private static async Task<VoucherDto> CreateAsync(
        VoucherRequest request, ClaimsPrincipal user, ActorResolver actors,
        InventoryVoucherService vouchers, CancellationToken cancellationToken)
    {
        // The second argument is null, and the warehouse comes from the request body.
        var actor = await actors.FromSaleContextAsync(user, null, request.WarehouseId, cancellationToken);
        return await vouchers.CreateAsync(actor, request, cancellationToken);
    }

    private static async Task<PagedResult<VoucherDto>> ListAsync(
        VoucherDirection direction, DateOnly? from, DateOnly? to, VoucherConcept? concept,
        Guid? warehouseId, string? search, int? skip, int? take, ClaimsPrincipal user,
        ActorResolver actors, InventoryVoucherService vouchers, CancellationToken cancellationToken)
    {
        // The warehouse query value both scopes the actor and filters the list; null skip, take
        // and filter values are passed on unchanged to the service.
        var actor = await actors.FromSaleContextAsync(user, null, warehouseId, cancellationToken);
        return await vouchers.ListAsync(actor, direction, from, to, concept, warehouseId, search, skip, take, cancellationToken);
    }
}
