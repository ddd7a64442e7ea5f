/*
 * Serves the retail chain dashboard through one GET route under /api/retail/reports, returning
 * ReportService's ChainDashboardDto as JSON.
 */
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class RetailReportEndpoints {
   public static IEndpointRouteBuilder MapRetailReportEndpoints(this IEndpointRouteBuilder app) {
      RouteGroupBuilder group = app.MapGroup("/api/retail/reports")
         .WithTags("RetailReports")
         .RequireAuthorization();

      _ = group.MapGet("/chain-dashboard", GetChainDashboardAsync);

      return app;
   }

   private static async Task<ChainDashboardDto> GetChainDashboardAsync(
      System.Security.Claims.ClaimsPrincipal user,
      ActorResolver actorResolver,
      ReportService svc,
      CancellationToken ct) {
        return await svc.GetChainDashboardAsync(ct);
   }
}
