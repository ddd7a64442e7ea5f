/*
 * Maps the HTTP endpoints that list, create and update warehouses and registers, and list price
 * lists, onto a caller-supplied route group. Reads require the TillOperator policy and writes
 * require RetailAdmin. Each write resolves the calling actor from the claims principal and passes
 * its Id, or Guid.Empty when none resolves, to StoreService. Updates turn NotFound and Conflict
 * domain errors into a 400 response. Each mapping method returns the same group so the calls chain
 * in MapStoreApi.
 */
using Microsoft.AspNetCore.Authorization;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Infrastructure.Persistence;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Administración de la estructura del tenant: bodegas, cajas y listas de
/// precios globales. Bodega/caja/lista obligatorias al crear — el servicio de
/// aplicación valida y falla con mensaje; la exposición queda aquí.
/// </summary>
public static class StoreApiEndpoints
{
    /// Expone las APIs de administración de bodegas, cajas y listas de precios.
    public static RouteGroupBuilder MapStoreApi(this RouteGroupBuilder group) =>
        group
            .MapWarehouses()
            .MapRegisters()
            .MapPriceLists();

    /// Expone las APIs de bodegas.
    public static RouteGroupBuilder MapWarehouses(this RouteGroupBuilder group)
    {
        group.MapGet("/warehouses", async (
            bool? mine,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            StoreService s,
            SiteScope sites,
            CancellationToken ct) =>
        {
            // The warehouse list is first limited to the sites the caller can access, and the
            // optional "mine" filter then narrows that list further.
            var siteIds = await sites.AccessibleSiteIdsAsync(u, a, null, ct);
            var rows = await s.ListWarehousesAsync(siteIds, ct);
            // Only an explicit true filters; false or an absent query value returns every
            // accessible warehouse.
            if (mine == true)
            {
                var actor = await a.ResolveAsync(u, ct);
                // When no actor resolves, allowed stays null and the list is returned unfiltered.
                var allowed = actor is null
                    ? (HashSet<Guid>?)null
                    : await s.AllowedWarehouseIdsAsync(actor.Value.WorkerId, ct);
                // An empty allowed set also skips filtering, so a worker with no warehouse
                // assignments sees all accessible warehouses rather than none.
                if (allowed is { Count: > 0 })
                {
                    // Matching is on FacilityId against the worker's allowed warehouse ids.
                    rows = rows.Where(w => allowed.Contains(w.FacilityId)).ToList();
                }
            }
            return rows;
        }).RequireAuthorization(AuthPolicies.TillOperator);

        group.MapPost("/warehouses", async (SaveWarehouseRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct);
            // Guid.Empty stands in as the actor id when the principal maps to no actor.
            return await s.CreateWarehouseAsync(r, actor?.Id ?? Guid.Empty, ct);
        }).RequireAuthorization(AuthPolicies.RetailAdmin);

        group.MapPut("/warehouses/{id:guid}", async (Guid id, SaveWarehouseRequest r, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, StoreService store, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            // Only NotFound and Conflict are caught; any other exception propagates out of the
            // handler.
            try { return Results.Ok(await store.UpdateWarehouseAsync(id, r, actor?.Id ?? Guid.Empty, ct)); }
            catch (DomainException ex) when (ex.Code is DomainError.NotFound or DomainError.Conflict)
            {
                // The body carries the exception message and the error code as its enum name, e.g.
                // "Conflict".
                return Results.BadRequest(new { ex.Message, code = ex.Code.ToString() });
            }
        }).RequireAuthorization(AuthPolicies.RetailAdmin);

        return group;
    }

    /// Expone las APIs de cajas.
    public static RouteGroupBuilder MapRegisters(this RouteGroupBuilder group)
    {
        // Unlike the warehouse list, registers are listed without site scoping or a per-worker
        // filter.
        group.MapGet("/registers", async (StoreService s, CancellationToken ct) =>
            await s.ListRegistersAsync(ct)).RequireAuthorization(AuthPolicies.TillOperator);

        group.MapPost("/registers", async (SaveRegisterRequest r, System.Security.Claims.ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct);
            return await s.CreateRegisterAsync(r, actor?.Id ?? Guid.Empty, ct);
        }).RequireAuthorization(AuthPolicies.RetailAdmin);

        group.MapPut("/registers/{id:guid}", async (Guid id, SaveRegisterRequest r, System.Security.Claims.ClaimsPrincipal user, ActorResolver actors, StoreService store, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            // Update errors are handled the same way as for warehouses: a 400 response with the
            // message and code.
            try { return Results.Ok(await store.UpdateRegisterAsync(id, r, actor?.Id ?? Guid.Empty, ct)); }
            catch (DomainException ex) when (ex.Code is DomainError.NotFound or DomainError.Conflict)
            {
                return Results.BadRequest(new { ex.Message, code = ex.Code.ToString() });
            }
        }).RequireAuthorization(AuthPolicies.RetailAdmin);

        return group;
    }

    /// Expone las APIs de listas de precios.
    public static RouteGroupBuilder MapPriceLists(this RouteGroupBuilder group)
    {
        // Price lists are exposed read-only here, with no create or update routes.
        group.MapGet("/price-lists", async (StoreService s, CancellationToken ct) =>
            await s.ListPriceListsAsync(ct)).RequireAuthorization(AuthPolicies.TillOperator);

        return group;
    }
}
