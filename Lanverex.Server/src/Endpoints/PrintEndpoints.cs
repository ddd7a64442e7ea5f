/*
 * Maps authenticated POST endpoints under /api/retail/{id}/print. Each one forwards the route id
 * and the actor bound from the request to PrintService and wraps the result in a 200 OK.
 */
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class PrintEndpoints
{
    public static void MapPrinting(this WebApplication app)
    {
        var g = app.MapGroup("/api/retail/{id:guid}/print");

        g.MapPost("/products-catalog", async (Guid id, ActorResolver a, PrintService print,
                CancellationToken ct,
                System.Security.Claims.ClaimsPrincipal u) =>
            Results.Ok(await print.PrintProductsCatalogAsync(id, a.Bind(), ct)))
            .WithName("PrintProductsCatalog")
            .RequireAuthorization(Policies.Authenticated);

        // The stock report also takes a storage id from the path and passes it after the route's
        // id.
        g.MapPost("/stock-report/{storageId:guid}", async (Guid id, Guid storageId,
                PrintService print, ActorResolver a, CancellationToken ct,
                System.Security.Claims.ClaimsPrincipal u) =>
            Results.Ok(await print.PrintStockReportAsync(id, storageId, a.Bind(), ct)))
            .WithName("PrintStockReport")
            .RequireAuthorization(Policies.Authenticated);
    }
}
