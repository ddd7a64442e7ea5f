/*
 * Maps POS routes onto a caller-supplied route group: listing active sellers for a register, and
 * setting a draft's customer or price list. Every handler resolves the actor, then the merchant id
 * from the caller's claims, and passes that merchant id with the request data to SellerService or
 * PosService.
 */
using System.Security.Claims;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>POS / cash-register operations.</summary>
public static class RetailPosEndpoints
{
    public static RouteGroupBuilder MapRetailPosEndpoints(this RouteGroupBuilder group)
    {
        // registerId is not in the route template, so minimal-API binding reads it from the query
        // string; when absent it stays null and is forwarded as is.
        group.MapGet("/register/sellers", static async (
            Guid? registerId,
            ClaimsPrincipal user,
            ActorResolver actors,
            SellerService sellers,
            CancellationToken ct) =>
        {
            await actors.ResolveRequiredAsync(user, ct);
            var merchantId = await actors.ResolveRequiredMerchantIdAsync(user, ct);
            return await sellers.ListActiveForRegisterAsync(merchantId, registerId, ct);
        });

        // The :guid constraint means an id segment that is not a GUID does not match this route at
        // all.
        group.MapPut("/{id:guid}/customer", static async (
            Guid id,
            SetCustomerRequest request,
            ClaimsPrincipal user,
            ActorResolver actors,
            PosService pos,
            CancellationToken ct) =>
        {
            await actors.ResolveRequiredAsync(user, ct);
            var merchantId = await actors.ResolveRequiredMerchantIdAsync(user, ct);
            return await pos.SetCustomerAsync(id, request, merchantId, ct);
        })
        .Produces<DraftDto>()
        .ProducesProblem(StatusCodes.Status400BadRequest)
        .ProducesProblem(StatusCodes.Status404NotFound);

        group.MapPut("/{id:guid}/price-list", static async (
            Guid id,
            SetPriceListRequest request,
            ClaimsPrincipal user,
            ActorResolver actors,
            PosService pos,
            CancellationToken ct) =>
        {
            await actors.ResolveRequiredAsync(user, ct);
            var merchantId = await actors.ResolveRequiredMerchantIdAsync(user, ct);
            // Only PriceListId is taken from the body, whereas the customer route forwards the
            // whole request.
            return await pos.SetPriceListAsync(id, request.PriceListId, merchantId, ct);
        })
        .Produces<DraftDto>()
        .ProducesProblem(StatusCodes.Status400BadRequest)
        .ProducesProblem(StatusCodes.Status404NotFound);

        return group;
    }
}
