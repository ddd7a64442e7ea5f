/*
 * Maps two GET routes onto a caller-supplied route group: a per-draft foreign-currency overview
 * and the current exchange rates, both answered by ExchangeRateService. Each handler resolves the
 * actor from the request's ClaimsPrincipal before delegating, and only the draft overview also
 * resolves a merchant id to scope its lookup.
 */
using System.Security.Claims;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Foreign-currency overview per draft and the current exchange rates that the
/// POS sells against.
/// </summary>
public static class ForeignCurrencyEndpoints
{
    public static RouteGroupBuilder MapDraftFcCurrency(this RouteGroupBuilder group)
    {
        // Foreign-currency overview for draft id.
        group.MapGet("/{id:guid}/fc-currency", static async (
            Guid id,
            ClaimsPrincipal user,
            ActorResolver actors,
            ExchangeRateService rates,
            CancellationToken ct) =>
        {
            // The result is discarded, but the call runs before the merchant lookup, so any
            // failure it raises ends the request before the service is reached.
            await actors.ResolveRequiredAsync(user, ct);
            var merchantId = await actors.ResolveRequiredMerchantIdAsync(user, ct);
            return await rates.GetCurrenciesOverviewAsync(id, merchantId, ct);
        })
        .Produces<CurrenciesOverviewDto>()
        .ProducesProblem(StatusCodes.Status400BadRequest)
        .ProducesProblem(StatusCodes.Status404NotFound);

        return group;
    }

    public static RouteGroupBuilder MapForeignCurrencyEndpoints(this RouteGroupBuilder group)
    {
        // Current exchange rates for the POS.
        group.MapGet("/fx-rates", static async (
            ClaimsPrincipal user,
            ActorResolver actors,
            ExchangeRateService rates,
            CancellationToken ct) =>
        {
            await actors.ResolveRequiredAsync(user, ct);
            // No merchant id is resolved here, so the rates listing receives only the cancellation
            // token.
            return await rates.ListCurrentRatesAsync(ct);
        })
        .Produces<PosRatesDto>()
        .ProducesProblem(StatusCodes.Status400BadRequest)
        .ProducesProblem(StatusCodes.Status404NotFound);

        // Returning the same group lets callers chain further mappings onto it.
        return group;
    }
}
