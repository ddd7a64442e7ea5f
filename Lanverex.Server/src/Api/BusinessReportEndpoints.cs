/*
 * Registers three authenticated GET routes under /reports/business, each resolving the caller's
 * claims into an actor and passing only that actor's reseller id, plus query-string filters, to a
 * reporting service. The handler awaits the service and returns its result as the response. The
 * builder is returned so mapping calls can be chained.
 */
using System.Security.Claims;
using Lanverex.Application.Reporting.Business;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

public static class BusinessReportEndpoints
{
    public static IEndpointRouteBuilder MapBusinessReportEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // Authorization set on the group covers every route mapped on it below.
        var group = endpoints.MapGroup("/reports/business")
            .RequireAuthorization();

        group.MapGet("/filters", async (ClaimsPrincipal principal, ActorResolver actors, BusinessReportService business, CancellationToken cancellationToken) =>
        {
            var actor = await actors.ResolveAsync(principal, cancellationToken);
            // The reseller scope comes from the resolved actor, never from request input.
            return await business.GetFilterOptionsAsync(actor.ResellerId, cancellationToken);
        });

        // from and to are non-nullable, so a request missing either fails parameter binding; the
        // nullable filters are optional.
        group.MapGet("/sales-analysis", async (
            DateOnly from,
            DateOnly to,
            Guid? branchId,
            Guid? registerId,
            Guid? sellerId,
            bool? electronic,
            ClaimsPrincipal principal,
            ActorResolver actors,
            BusinessAnalysisService analysis,
            CancellationToken cancellationToken) =>
        {
            var actor = await actors.ResolveAsync(principal, cancellationToken);
            return await analysis.GetSalesAsync(actor.ResellerId, new AnalysisQuery(from, to, branchId, registerId, sellerId, electronic), cancellationToken);
        });

        // Only the date range and the electronic flag are bound here, unlike sales analysis.
        group.MapGet("/purchase-analysis", async (
            DateOnly from,
            DateOnly to,
            bool? electronic,
            ClaimsPrincipal principal,
            ActorResolver actors,
            BusinessAnalysisService analysis,
            CancellationToken cancellationToken) =>
        {
            var actor = await actors.ResolveAsync(principal, cancellationToken);
            return await analysis.GetPurchasesAsync(actor.ResellerId, new PurchaseAnalysisQuery(from, to, electronic), cancellationToken);
        });

        return endpoints;
    }
}
