/*
 * Registers minimal-API routes that pass HTTP requests straight to CommercialService for layaways
 * and quotes, and to PrintService for printable documents. Each extension method groups its routes
 * under one prefix with shared authorization and an OpenAPI tag. It then returns the same builder
 * so startup code can chain the calls. The write routes get the caller's actor id and name from
 * the ClaimsPrincipal through ActorResolver and pass both to the service.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class LayawayEndpoints
{
    public static IEndpointRouteBuilder MapLayawayEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // Every route in this group needs the "Admin" policy, while the quote routes accept any
        // authenticated user under the default policy.
        var group = endpoints
            .MapGroup("/api/layaways")
            .RequireAuthorization("Admin")
            .WithTags("Layaways");

        // All filters bind from the query string and are nullable, so any that are left out reach
        // ListLayawaysAsync as null; a non-integer take or an unparsable date is rejected during
        // binding.
        group.MapGet("/", async (
            bool? openOnly, string? search, LayawayStage? stage, DateOnly? from, DateOnly? to, int? take,
            CommercialService svc, CancellationToken ct)
            => await svc.ListLayawaysAsync(openOnly, search, stage, from, to, take, ct))
            .Produces<IReadOnlyList<LayawayDto>>();

        group.MapGet("/counts", async (
            string? search, DateOnly? from, DateOnly? to, CommercialService svc, CancellationToken ct)
            => await svc.GetLayawayCountsAsync(search, from, to, ct))
            .Produces<LayawayCountsDto>();

        // Because of the guid constraint, a non-GUID id does not match this route at all.
        group.MapPost("/from-sales-order/{id:guid}", async (
            Guid id,
            ClaimsPrincipal user,
            ActorResolver actors,
            CommercialService svc,
            CancellationToken ct) =>
        {
            var q = await svc.CreateLayawayFromSalesOrderAsync(
                id,
                actors.ResolveActorId(user),
                actors.ResolveActorName(user),
                ct);
            return q;
        }).Produces<QuoteDto>();
        return endpoints;
    }
}

public static class QuoteEndpoints
{
    public static IEndpointRouteBuilder MapQuoteEndpoints(this IEndpointRouteBuilder endpoints)
    {
        var group = endpoints
            .MapGroup("/api/quotes")
            .RequireAuthorization()
            .WithTags("Quotes");

        group.MapPost("/{id:guid}/convert", async (
            Guid id,
            ClaimsPrincipal user,
            ActorResolver actors,
            CommercialService svc,
            CancellationToken ct) =>
        {
            var q = await svc.ConvertQuoteAsync(
                id,
                actors.ResolveActorId(user),
                actors.ResolveActorName(user),
                ct);
            return q;
        }).Produces<QuoteDto>();

        // The body is optional: with none, the reason becomes an empty string and a default
        // SupervisorApproveRequest is passed in its place.
        group.MapPost("/{id:guid}/approve", async (
            Guid id,
            SupervisorApproveRequest? request,
            ClaimsPrincipal user,
            ActorResolver actors,
            CommercialService svc,
            CancellationToken ct) =>
        {
            // Arguments are positional, so the token sits third here, before the actor name,
            // reason and request.
            var q = await svc.ApproveQuoteAsync(
                id,
                actors.ResolveActorId(user),
                ct,
                actors.ResolveActorName(user),
                request?.Reason ?? "",
                request ?? new SupervisorApproveRequest());
            return Results.Ok(q);
        }).Produces<QuoteDto>();
        return endpoints;
    }
}

public static class PrintEndpoints
{
    public static IEndpointRouteBuilder MapPrintEndpoints(this IEndpointRouteBuilder endpoints)
    {
        var group = endpoints.MapGroup("/api/print")
            .RequireAuthorization("Admin")
            .WithTags("Print");

        group.MapGet("/{id:guid}", async (
            Guid id,
            PrintService svc,
            CancellationToken ct) =>
        {
            var dto = await svc.GetDocumentAsync(id, ct);
            return dto;
        });

        // Returns 204 with no body once MarkPrintedAsync completes.
        group.MapPost("/{id:guid}/mark-printed", async (
            Guid id,
            PrintService svc,
            CancellationToken ct) =>
        {
            await svc.MarkPrintedAsync(id, ct);
            return Results.NoContent();
        });

        return endpoints;
    }
}
