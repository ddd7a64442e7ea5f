/*
 * Adds a GET route that hands the path's product id to StoreService and returns its price-slot
 * result.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Routing;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Features.Retail;

public static class InventoryApi
{
    public static RouteGroupBuilder MapClientPriceSlotEndpoints(this RouteGroupBuilder api)
    {
        var group = api.MapGroup("/retail/products/{id}/price-slots");
        group.MapGet("/", async (Guid id, StoreService stores, CancellationToken cancellationToken) =>
            await stores.GetProductPriceSlotsAsync(id, cancellationToken));
        // Returns the parent group, so further chained mappings keep the parent's prefix.
        return api;
    }
}
