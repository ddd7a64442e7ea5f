/*
 * Exposes quote-sheet operations as minimal API routes under one route group, with each handler
 * passing its bound inputs straight to CommercialService and returning what it gives back. Create
 * and amend both run through SaveQuoteSheetAsync, and both resolve the acting user from the
 * request principal through ActorResolver first. The two status routes differ only in which
 * service method they call and in the extra RequirePermission call on the force route.
 */
using Lanverex.Application.Retail;
using Lanverex.Contracts;

namespace Lanverex.Server.Auth;

public static class QuoteSheetEndpoints
{
    public static void MapQuoteSheetEndpoints(this IEndpointRouteBuilder routes)
    {
        var group = routes.MapGroup("/api/retail/quote-sheets")
            .WithTags("Presupuestos");

        group.MapGet("/", ListQuoteSheetsAsync);

        group.MapGet("/{id:guid}", GetQuoteSheetAsync);

        group.MapPost("/", SaveQuoteSheetAsync);

        group.MapPut("/{id:guid}", AmendQuoteSheetAsync);

        group.MapPost("/{id:guid}/estado", SetQuoteSheetStatusAsync);

        // Only this route chains RequirePermission; no other route in this group adds such a call
        // here.
        group.MapPost("/{id:guid}/estado/force", ForceOverrideStatusAsync)
            .RequirePermission("sales.quotes", "sales.orders");

        // Because the group has a prefix, this resolves to
        // /api/retail/quote-sheets/retail/customer-price. Its extra segment keeps it from clashing
        // with the {id:guid} route.
        group.MapGet("/retail/customer-price", FetchCustomerPriceAsync);
    }

    public static async Task<IReadOnlyList<QuoteDto>> ListQuoteSheetsAsync(
        bool? openOnly,
        string? search,
        QuoteType? type,
        DateOnly? from,
        DateOnly? to,
        int? take,
        CommercialService service,
        CancellationToken cancellationToken = default)
    {
        // The nullable filters bind from the query string, and an omitted take becomes 200. For
        // example, ?openOnly=true with no take requests up to 200 open sheets.
        var result = await service.ListQuoteSheetsAsync(openOnly, search, type, from, to, take ?? 200, cancellationToken);
        return result;
    }

    public static async Task<QuoteDto> GetQuoteSheetAsync(
        Guid id,
        CommercialService service,
        CancellationToken cancellationToken = default)
    {
        var result = await service.GetQuoteSheetAsync(id, cancellationToken);
        return result;
    }

    public static async Task<QuoteDto> SaveQuoteSheetAsync(
        SaveQuoteSheetRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        ActorResolver actorResolver,
        CommercialService service,
        CancellationToken cancellationToken = default)
    {
        var userId = actorResolver.ResolveUserId(user);
        var result = await service.SaveQuoteSheetAsync(request, userId, cancellationToken);
        return result;
    }

    public static async Task<IResult> AmendQuoteSheetAsync(
        Guid id,
        SaveQuoteSheetRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        ActorResolver actorResolver,
        CommercialService service,
        CancellationToken cancellationToken = default)
    {
        var userId = actorResolver.ResolveUserId(user);
        // The record copy replaces any Id in the body with the route id, so the path decides which
        // sheet is saved.
        var amended = request with { Id = id };
        var result = await service.SaveQuoteSheetAsync(amended, userId, cancellationToken);
        return Results.Ok(result);
    }

    public static async Task<IResult> SetQuoteSheetStatusAsync(
        Guid id,
        QuoteStatus value,
        CommercialService service,
        CancellationToken cancellationToken = default)
    {
        // value is not in the route template, so it binds from the query string, as in ?value=….
        var result = await service.SetQuoteSheetStatusAsync(id, value, cancellationToken);
        return Results.Ok(result);
    }

    public static async Task<IResult> ForceOverrideStatusAsync(
        Guid id,
        QuoteStatus value,
        CommercialService service,
        CancellationToken cancellationToken = default)
    {
        var result = await service.ForceOverrideQuoteStatusAsync(id, value, cancellationToken);
        return Results.Ok(result);
    }

    public static async Task<CustomerPriceDto> FetchCustomerPriceAsync(
        Guid productId,
        Guid? customerId,
        CommercialService service,
        CancellationToken cancellationToken = default)
    {
        var result = await service.GetCustomerPriceAsync(productId, customerId, cancellationToken);
        return result;
    }
}
