/*
 * Registers the cashier routes on an endpoint builder, each as a minimal-API handler that first
 * resolves the caller's vendor context from the claims principal through
 * ActorResolver.EnsureVendor and then delegates to a service. That context supplies the store and
 * Tpv for rate lookups, the default store for listings, and the user id for draft updates.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Features.Retail;

/// <summary>
/// Cashier endpoints: exchange rates, sellers, price lists and the
/// customer / price-list assignment of a sale draft.
/// </summary>
public static class RetailEndpoints
{
    public static IEndpointRouteBuilder MapRetailEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/retail/rates", async (
            ClaimsPrincipal user,
            ActorResolver actors,
            ExchangeRateService rates,
            CancellationToken ct) =>
        {
            var ctx = actors.EnsureVendor(user);
            // Rates are looked up by the caller's own store and Tpv; no request parameter can
            // change either.
            return await rates.GetAsync(ctx.Store, ctx.Tpv, ct);
        });

        endpoints.MapPut("/drafts/{id:guid}/customer", async (
            Guid id,
            SetCustomerRequest r,
            ClaimsPrincipal u,
            ActorResolver a,
            PosService s,
            CancellationToken ct) =>
        {
            // The request body only carries CustomerId; the draft id comes from the route and the
            // acting user id from the resolved context.
            var dto = await s.SetDraftCustomerAsync(
                id, r.CustomerId, a.EnsureVendor(u).User.Id, ct);
            return dto;
        });

        endpoints.MapPut("/drafts/{id:guid}/price-list", async (
            Guid id,
            SetPriceListRequest r,
            ClaimsPrincipal u,
            ActorResolver a,
            PosService s,
            CancellationToken ct) =>
        {
            var dto = await s.SetDraftPriceListAsync(
                id, r.PriceList, a.EnsureVendor(u).User.Id, ct);
            return dto;
        });

        endpoints.MapGet("/sellers", async (
            [FromQuery(Name = "store")] Guid? storeId,
            ClaimsPrincipal user,
            ActorResolver actors,
            SellerService svc,
            CancellationToken ct) =>
        {
            var ctx = actors.EnsureVendor(user);
            // The store query parameter is optional: GET /sellers with no store lists sellers of
            // ctx.Store, while ?store=... uses that id instead.
            return await svc.ListAsync(storeId ?? ctx.Store, ct);
        });

        endpoints.MapGet("/pos/price-lists", async (
            [FromQuery(Name = "store")] Guid? storeId,
            ClaimsPrincipal user,
            ActorResolver actors,
            PosService pos,
            CancellationToken ct) =>
        {
            var ctx = actors.EnsureVendor(user);
            // Same fallback as /sellers: an omitted store means the caller's own store.
            return await pos.ListPriceListsAsync(storeId ?? ctx.Store, ct);
        });

        return endpoints;
    }
}
