/*
 * Maps authenticated purchase routes under /api/purchases. PurchaseReturnService serves the
 * next-number preview, while InventoryService serves the filtered listing.
 */
using System.Security.Claims;
using Lanverex.Application.Retail;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class PurchaseEndpoints
{
    public static IEndpointRouteBuilder MapPurchaseEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/purchases").RequireAuthorization();

        // Each filter is an optional query value and is passed to the service as given, null
        // included.
        group.MapGet("/", async (string? supplier, Guid? supplierId, int? type,
                                 ClaimsPrincipal user, ActorResolver actors,
                                 InventoryService svc, CancellationToken ct) =>
            await svc.ListPurchasesAsync(supplier, supplierId, type, ct));

        group.MapGet("/next-number", async (PurchaseReturnService svc, CancellationToken ct) =>
            await svc.PreviewNextNumberAsync(ct));

        return app;
    }
}
