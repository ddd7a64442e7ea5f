/*
 * Registers the retail HTTP API under /api/retail for currencies, currency settings, exchange-rate
 * types and seller goals. Every handler first turns the signed-in user into an actor through
 * ActorResolver, then hands that actor and the request to ExchangeRateService or SellerService and
 * returns the service's result unchanged. Read routes call the resolver with no roles, while every
 * write route lists Administrator, Vendor and Support.
 */
using System.Security.Claims;
using Lanverex.Server.Auth;
using Lanverex.Contracts;
using Lanverex.Application.Retail;

namespace Lanverex.Server.Controllers;

internal static class RetailEndpoints
{
    public static void MapRetailEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // Each route below is relative to this group, so "/currencies" is served at
        // "/api/retail/currencies".
        var group = endpoints.MapGroup("/api/retail");

        group.MapGet("/currencies", async (ClaimsPrincipal user, ActorResolver actors, ExchangeRateService rates, CancellationToken cancellationToken) =>
        {
            // No roles are passed here, unlike the write routes, so the role check is left to the
            // resolver's default.
            var actor = await actors.GetAsync(user, cancellationToken: cancellationToken);
            return await rates.GetPageAsync(actor, cancellationToken);
        });

        group.MapPut("/currencies/settings", async (
            CurrencySettingsDto request,
            ClaimsPrincipal user,
            ActorResolver actors,
            ExchangeRateService rates,
            CancellationToken cancellationToken) =>
        {
            // Settings, currency, rate-type and seller-goal writes all pass this same set of three
            // roles.
            var actor = await actors.GetAsync(user, SystemRoles.Administrator, SystemRoles.Vendor, SystemRoles.Support, cancellationToken: cancellationToken);
            return await rates.SaveSettingsAsync(actor, request, cancellationToken);
        });

        group.MapPost("/currencies", async (
            SaveCurrencyRequest request,
            ClaimsPrincipal user,
            ActorResolver actors,
            ExchangeRateService rates,
            CancellationToken cancellationToken) =>
        {
            var actor = await actors.GetAsync(user, SystemRoles.Administrator, SystemRoles.Vendor, SystemRoles.Support, cancellationToken: cancellationToken);
            return await rates.SaveCurrencyAsync(actor, request, cancellationToken);
        });

        // The guid constraint means a path segment that is not a GUID does not match this route.
        group.MapPut("/currencies/{id:guid}", async (
            Guid id,
            SaveCurrencyRequest request,
            ClaimsPrincipal user,
            ActorResolver actors,
            ExchangeRateService rates,
            CancellationToken cancellationToken) =>
        {
            var actor = await actors.GetAsync(user, SystemRoles.Administrator, SystemRoles.Vendor, SystemRoles.Support, cancellationToken: cancellationToken);
            // The with expression builds a new request whose Id comes from the route, so the URL
            // wins over any Id in the body; the POST route above keeps the body's Id as sent.
            return await rates.SaveCurrencyAsync(actor, request with { Id = id }, cancellationToken);
        });

        group.MapPost("/exchange-rate-types", async (
            SaveExchangeRateTypeRequest request,
            ClaimsPrincipal user,
            ActorResolver actors,
            ExchangeRateService rates,
            CancellationToken cancellationToken) =>
        {
            var actor = await actors.GetAsync(user, SystemRoles.Administrator, SystemRoles.Vendor, SystemRoles.Support, cancellationToken: cancellationToken);
            return await rates.SaveRateTypeAsync(actor, request, cancellationToken);
        });

        // Neither int appears in the route template, so both are bound from the query string and
        // are required.
        group.MapGet("/seller-goals", async (
            int year,
            int month,
            ClaimsPrincipal user,
            ActorResolver actors,
            SellerService sellers,
            CancellationToken cancellationToken) =>
        {
            var actor = await actors.GetAsync(user, cancellationToken: cancellationToken);
            return await sellers.GetGoalsAsync(actor, year, month, cancellationToken);
        });

        group.MapPut("/seller-goals", async (
            SaveSellerGoalsRequest request,
            ClaimsPrincipal user,
            ActorResolver actors,
            SellerService sellers,
            CancellationToken cancellationToken) =>
        {
            var actor = await actors.GetAsync(user, SystemRoles.Administrator, SystemRoles.Vendor, SystemRoles.Support, cancellationToken: cancellationToken);
            // This PUT has no id in its path, so the body alone tells SaveGoalAsync which goals to
            // save.
            return await sellers.SaveGoalAsync(actor, request, cancellationToken);
        });
    }
}
