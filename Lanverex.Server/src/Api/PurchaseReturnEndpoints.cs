/*
 * Registers the supplier purchase-return HTTP routes under one authenticated group. Every handler
 * except next-number first turns the caller's ClaimsPrincipal into an actor through ActorResolver,
 * then passes it to PurchaseReturnService or InventoryService, and the service result becomes the
 * response. Reading the next number, the list or a single return needs the stock permission, while
 * purchase lookup and both create routes need "purchases.returns".
 */
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using System.Security.Claims;

namespace Lanverex.Server.Api;

/// <summary>
/// Endpoints de devoluciones a proveedores.
/// </summary>
public static class PurchaseReturnEndpoints
{
    public static IEndpointRouteBuilder MapPurchaseReturnApi(this IEndpointRouteBuilder app)
    {
        // The group-level authorization requires an authenticated caller, and each route's
        // RequirePermission adds its own check on top of that.
        var group = app.MapGroup("api/v1/purchase-returns")
            .WithTags("PurchaseReturns")
            .RequireAuthorization();

        // Passes no actor, so the number comes from the service alone and is wrapped in
        // NextNumberDto.
        group.MapGet("next-number", async (PurchaseReturnService svc, CancellationToken ct) =>
            new NextNumberDto(await svc.PeekNumberAsync(ct))).RequirePermission(Access.Stock);

        // In the service call, creditNotes comes after ct, and a missing query value reaches the
        // service as null.
        group.MapGet("", async (
            string? search, DateOnly? from, DateOnly? to, bool? creditNotes,
            ClaimsPrincipal u, ActorResolver a, PurchaseReturnService svc, CancellationToken ct) =>
            await svc.ListAsync(await a.ResolveAsync(u, ct), search, from, to, ct, creditNotes)).RequirePermission(Access.Stock);

        // Purchases are searched through InventoryService, and take defaults to 20 when omitted.
        group.MapGet("purchases", async (
            string? text, Guid? supplierId, int? take,
            ClaimsPrincipal u, ActorResolver a, InventoryService svc, CancellationToken ct) =>
            await svc.SearchPurchasesAsync(await a.ResolveAsync(u, ct), text, supplierId, take ?? 20, ct)).RequirePermission("purchases.returns");

        // The guid constraint means a non-GUID segment does not match this route.
        group.MapGet("returnable/{purchaseId:guid}", GetReturnablePurchaseAsync).RequirePermission("purchases.returns");

        group.MapGet("{id:guid}", async (Guid id,
            ClaimsPrincipal u, ActorResolver a, PurchaseReturnService svc, CancellationToken ct) =>
            await svc.GetAsync(await a.ResolveAsync(u, ct), id, ct)).RequirePermission(Access.Stock);

        group.MapPost("", async (
            CreatePurchaseReturnRequest dto,
            ClaimsPrincipal user, ActorResolver actors, PurchaseReturnService svc,
            CancellationToken ct) =>
            await svc.CreateAsync(await actors.ResolveAsync(user, ct), dto, ct)).RequirePermission("purchases.returns");

        group.MapPost("credit-notes", async (
            CreateSupplierCreditNoteRequest dto,
            ClaimsPrincipal user, ActorResolver actors, PurchaseReturnService svc,
            CancellationToken ct) =>
            await svc.CreateCreditNoteAsync(await actors.ResolveAsync(user, ct), dto, ct)).RequirePermission("purchases.returns");

        // Returns the same builder so further mappings can be chained.
        return app;
    }

    /// <summary>Busca una compra por purchaseId exacto y devuelve sus detalles devolvibles.</summary>
    private static async Task<ReturnablePurchaseDto> GetReturnablePurchaseAsync(
        Guid purchaseId,
        ClaimsPrincipal u, ActorResolver a, PurchaseReturnService svc,
        CancellationToken ct)
    {
        return await svc.GetReturnableAsync(await a.ResolveAsync(u, ct), purchaseId, ct);
    }
}
