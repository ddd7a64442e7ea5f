/*
 * Maps one authenticated route, GET /api/dashboard/live. It resolves the caller and forwards the
 * optional branch, register and seller filters, together with the actor's branch ids, to
 * ReportService.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class DashboardEndpoints
{
    public static IEndpointRouteBuilder MapLanverexDashboard(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/dashboard").RequireAuthorization();
        // Each filter is read from the query string and is null when absent. Null values are
        // passed through unchanged.
        group.MapGet("/live", async ([FromQuery] Guid? branchId, [FromQuery] Guid? registerId, [FromQuery] Guid? sellerId, ClaimsPrincipal user, ActorResolver actorResolver, ReportService reportService, CancellationToken ct) =>
        {
            var actor = await actorResolver.ResolveActorAsync(user, ct);
            return await reportService.LiveDashboardAsync(branchId, registerId, sellerId, actor.BranchIds, ct);
        });
        return app;
    }
}
