/*
 * Registers admin-only catalog routes for product brands, units and bulk customer loads on a route
 * group. Reads call CatalogService directly. Each write first resolves the caller's id and name
 * from the request claims through ActorResolver, then hands them to the matching save method along
 * with the body.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Catalog;

public static class CatalogEndpoints
{
    public static RouteGroupBuilder MapCatalogEndpoints(this RouteGroupBuilder group)
    {
        // ---- Marcas de producto ----
        group.MapGet("/product-brands", (CatalogService s, CancellationToken ct) => s.GetProductBrandsAsync(ct))
            .RequireAuthorization(AuthPolicies.AdminOnly);

        // The actor is resolved before the save, so the service receives both the body and who
        // made the change.
        group.MapPost("/product-brands", async (SaveProductBrandRequest r, ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct) =>
        {
            var (userId, userName) = await a.ResolveAsync(u, ct);
            return await s.SaveProductBrandAsync(r, userId, userName, ct);
        }).RequireAuthorization(AuthPolicies.AdminOnly);

        // ---- Unidades de medida ----
        group.MapGet("/units", (CatalogService s, CancellationToken ct) => s.GetUnitsAsync(ct))
            .RequireAuthorization(AuthPolicies.AdminOnly);

        group.MapPost("/units", async (SaveUnitRequest r, ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct) =>
        {
            var (userId, userName) = await a.ResolveAsync(u, ct);
            return await s.SaveUnitAsync(r, userId, userName, ct);
        }).RequireAuthorization(AuthPolicies.AdminOnly);

        // ---- Cargue masivo de clientes ----
        group.MapPost("/customers/bulk", async (
            BulkSaveCustomersRequest? customers,
            ClaimsPrincipal u, ActorResolver a, CatalogService s, CancellationToken ct) =>
        {
            var (userId, userName) = await a.ResolveAsync(u, ct);
            return Results.Ok(await s.BulkSaveCustomersAsync(customers, userId, userName, ct));
        }).RequireAuthorization(AuthPolicies.AdminOnly);

        // Returning the group lets callers keep chaining route setup.
        return group;
    }
}
