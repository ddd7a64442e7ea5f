/*
 * Maps the held-document and inventory-voucher routes. Each handler shown here first resolves the
 * calling seller through ActorResolver and then calls the service. Held documents are listed,
 * fetched and saved with that actor passed in. Vouchers are fetched by id for reprint, or
 * cancelled. Saving or discarding a held document and cancelling a voucher also require the
 * RetailSeller policy.
 */
using System.Security.Claims;
using Lanverex.Server.Auth;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Microsoft.AspNetCore.Mvc;

namespace Lanverex.Server;

/// <summary>
/// Retail "completar" endpoints: held-document persistence, next inventory
/// voucher number, voucher retrieval (reprint) and cancellation.
/// </summary>
public static class RetailCompleteEndpoints
{
    public static void MapRetailCompleteEndpoints(this WebApplication app)
    {
        // ----- Held document persistence ---------------------------------
        var held = app.MapGroup("/api/retail/held").WithTags("Retail/Held");
        // Kind is optional in the query string; when it is omitted, null is passed on to
        // ListPendingAsync.
        held.MapGet("", async ([FromQuery] HeldDocumentKind? kind, ClaimsPrincipal u, ActorResolver a, HeldDocumentService s, CancellationToken ct) =>
        {
            var actor = await a.ResolveSellerAsync(u, ct);
            return await s.ListPendingAsync(actor, kind, ct);
        });
        held.MapGet("{id:guid}", async (Guid id, ClaimsPrincipal u, ActorResolver a, HeldDocumentService s, CancellationToken ct) =>
        {
            var actor = await a.ResolveSellerAsync(u, ct);
            return await s.GetPendingAsync(actor, id, ct);
        });
        held.MapPost("", async (SaveHeldDocumentRequest req, ClaimsPrincipal u, ActorResolver a, HeldDocumentService s, CancellationToken ct) =>
        {
            var actor = await a.ResolveSellerAsync(u, ct);
            return await s.SaveAsync(actor, req, ct);
        }).RequireAuthorization(LanverexPolicies.RetailSeller);
        held.MapDelete("{id:guid}", async (Guid id, ClaimsPrincipal u, ActorResolver a, HeldDocumentService svc, CancellationToken ct) =>
        {
            var actor = await a.ResolveSellerAsync(u, ct);
            // DiscardAsync takes only the id, so this lookup with the caller's actor is what
            // limits a discard to documents returned for this seller; any other id gets 404 before
            // anything is discarded.
            var owned = await svc.GetPendingAsync(actor, id, ct);
            if (owned is null) return Results.NotFound();
            var ok = await svc.DiscardAsync(id, ct);
            // A false result from DiscardAsync, for example when the document disappears between
            // the lookup and the discard, also maps to 404.
            return ok ? Results.NoContent() : Results.NotFound();
        }).RequireAuthorization(LanverexPolicies.RetailSeller);

        // ----- Inventory voucher: next number ----------------------------
        app.MapGet("/api/retail/inventory-voucher/next-number", async (VoucherDirection direction, InventoryVoucherService s, CancellationToken ct) =>
            await s.NextNumberAsync(direction, ct));

        // ----- Inventory voucher: reprint / cancel -----------------------
        var vouchers = app.MapGroup("/api/retail/inventory-voucher").WithTags("Retail/InventoryVoucher");
        vouchers.MapGet("{id:guid}", async (Guid id, ClaimsPrincipal u, ActorResolver a, InventoryVoucherService s, CancellationToken ct) =>
        {
            await a.ResolveSellerAsync(u, ct);
            return await s.GetAsync(id, ct);
        });
        vouchers.MapPost("{id:guid}/cancel", async (Guid id, ClaimsPrincipal u, ActorResolver actors, InventoryVoucherService svc, CancellationToken ct) =>
        {
            await actors.ResolveSellerAsync(u, ct);
            // The cancel result from the service is returned wrapped in 200 OK.
            return Results.Ok(await svc.CancelAsync(id, ct));
        }).RequireAuthorization(LanverexPolicies.RetailSeller);
    }
}
