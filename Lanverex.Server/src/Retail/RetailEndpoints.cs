/*
 * Maps the cashier POS HTTP endpoints under /api/pos, which open drafts and add or edit their
 * lines. Each handler first resolves the staff actor from the request's claims through
 * ActorResolver. It then hands the actor's store, user and session values to PosService, which
 * performs the change and returns the result.
 */
using System.Security.Claims;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Retail;

// Endpoints del POS (cajero en su browser). El cliente INTERACTÚA; el Server
// solo devuelve el DTO serializable (RegisterId, nunca RegisterRef adentro).
public static class RetailEndpoints
{
    public static void MapRetailEndpoints(this WebApplication app)
    {
        // A caller holding any one of the three roles passes, and the requirement covers every
        // route in the group.
        var g = app.MapGroup("/api/pos").RequireAuthorization(p => p.RequireRole("Cajero", "Supervisor", "Owner"));

        // Abrir/reanudar draft.
        g.MapPost("/drafts", async (Guid registerId, ClaimsPrincipal user, ActorResolver a, PosService pos, CancellationToken ct) =>
        {
            // The store comes from the resolved actor, never the request, while registerId arrives
            // as a query value.
            var actor = await a.ResolveStaffAsync(user, ct);
            return await pos.GetOrOpenDraftAsync(actor.StoreId, registerId, actor.UserId, actor.ActorPrincipalId, actor.Sid, ct);
        });

        // Agregar línea por barcode/SKU.
        g.MapPost("/drafts/{id:guid}/lines", async (Guid id, AddItemRequest r, ClaimsPrincipal user, ActorResolver a, PosService pos, CancellationToken ct) =>
        {
            var actor = await a.ResolveStaffAsync(user, ct);
            // The draft id comes from the route, and register, barcode and quantity come from the
            // body.
            return await pos.AddItemAsync(id, actor.StoreId, r.RegisterId, r.Barcode, r.Qty, actor.UserId, actor.ActorAgentId, actor.ActorPrincipalId, actor.Sid, ct);
        });

        // Editar cantidad/descuento de una línea.
        g.MapPatch("/drafts/{id:guid}/lines/{lineId:guid}", async (Guid id, Guid lineId, UpdateLineRequest r, ClaimsPrincipal user, ActorResolver a, PosService pos, CancellationToken ct) =>
        {
            var actor = await a.ResolveStaffAsync(user, ct);
            // Only the line's quantity and discount in cents reach the service.
            return await pos.UpdateLineAsync(id, actor.StoreId, r.RegisterId, lineId, r.Qty, r.DiscountCents, actor.UserId, actor.ActorPrincipalId, actor.Sid, ct);
        });
    }
}
