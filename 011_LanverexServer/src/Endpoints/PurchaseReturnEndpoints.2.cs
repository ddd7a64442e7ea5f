using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Identity;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Identity;
using Lanverex.Domain.Retail;
using Lanverex.Domain.Security;
using Lanverex.Server.Auth;
using System.Security.Claims;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Endpoints de devoluciones a proveedores (G3.3).
/// </summary>
public static class PurchaseReturnEndpoints
{
    public static IEndpointRouteBuilder MapPurchaseReturnEndpoints(this IEndpointRouteBuilder app)
    {
        var purRoles = new[]
        {
            SeedRoles.Admin,
            SeedRoles.Manager,
            SeedRoles.Supervisor,
            SeedRoles.Cashier,
            SeedRoles.Viewer,
            SeedRoles.Shopkeeper,
        };
        var purWriteRoles = new[] { SeedRoles.Admin, SeedRoles.Manager, SeedRoles.Supervisor };

        // returnable-purchase busca por purchaseId exacto.
        var invGroup = app.MapGroup("/api/inventory")
            .WithTags("Inventory")
            .RequireAuthorization(p => p.RequireRole(purRoles));
        invGroup.MapGet("/returnable-purchase/{purchaseId:guid}", SalterReturnablePurchaseAsync)
            .WithName("GetSalterReturnablePurchase");

        var group = app.MapGroup("/api/purchase-returns")
            .WithTags("PurchaseReturns")
            .RequireAuthorization(p => p.RequireRole(purRoles));

        group.MapGet("/next-number", async (PurchaseReturnService svc, CancellationToken ct) =>
            await svc.PreviewNextReturnNumberAsync(ct));

        group.MapGet("/", async (
            string? search, DateOnly? from, DateOnly? to, bool? creditNotes,
            ClaimsPrincipal u, ActorResolver a, PurchaseReturnService svc, CancellationToken ct) =>
        {
            var (sc, p) = ScopeFilters.TerminalAndSucursal(u, terminalId: null, sucursalId: null);
            return (IReadOnlyList<PurchaseReturnDto>)await svc.ListAsync(p.UserTerminalId, search, from, to, p.UserSucursalId, sc, creditNotes, ct);
        });

        group.MapGet("/purchases", async (
            string? text, Guid? supplierId, int? take,
            ClaimsPrincipal u, ActorResolver a, InventoryService svc, CancellationToken ct) =>
        {
            return (IReadOnlyList<PurchaseDto>)await svc.SearchPurchasesAsync(text, supplierId, take, ct);
        });

        group.MapGet("/{id:guid}", async (Guid id,
            ClaimsPrincipal u, ActorResolver a, PurchaseReturnService svc, CancellationToken ct) =>
        {
            var (sc, p) = ScopeFilters.TerminalAndSucursal(u, terminalId: null, sucursalId: null);
            return await svc.GetAsync(id, p.UserTerminalId, p.UserSucursalId, sc, ct);
        });

        group.MapPost("/", async (
            PurchaseReturnDto dto,
            ClaimsPrincipal user, ActorResolver actors, PurchaseReturnService svc,
            CancellationToken ct) =>
        {
            var actor = actors.Resolve(user);
            if (actor is null) return Results.Unauthorized();
            return Results.Ok(await svc.CreateAsync(dto, actor, ct));
        }).RequireAuthorization(p => p.RequireRole(purWriteRoles));

        return app;
    }

    /// <summary>Busca una compra por purchaseId exacto y devuelve sus detalles devolvibles.</summary>
    private static async Task<ReturnablePurchaseDto> SalterReturnablePurchaseAsync(
        Guid purchaseId,
        ClaimsPrincipal u, ActorResolver a, PurchaseReturnService svc,
        CancellationToken ct)
    {
        return await svc.GetReturnableAsync(purchaseId, ct);
    }
}
