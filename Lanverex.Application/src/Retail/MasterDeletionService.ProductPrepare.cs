/*
 * Builds a deletion plan for a live product and, when it is a variant template, for its live child
 * variants as well. It runs one query per kind of pending reference and adds a Spanish message to
 * the blockers list for each kind found. It then decides whether the family has history. It
 * returns a Plan with a label, the blockers, that history flag, a deferred apply action and the
 * family size, and nothing changes in the store until the caller runs that action.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Prepara el borrado de un producto junto con su variedad: reúne los pendientes que lo bloquean y
/// entrega al usuario el plan para que decida. Solo al confirmar, se ejecuta.
/// </summary>
public sealed partial class MasterDeletionService
{
    private async Task<Plan> PrepareAsync(Guid id, Actor actor, CancellationToken ct)
    {
        // Soft-deleted rows are filtered out, so an id that was already hidden also ends in
        // NotFound.
        var product = await store.FirstOrDefaultAsync(store.Query<Product>().Where(p => p.Id == id && p.DeletedUtc == null), ct)
            ?? throw AppException.NotFound("product.not_found", "Producto no encontrado.");

        // Entra la variedad completa: la hoja sigue referenciando a su padre, no al revés.
        var family = new List<Product> { product };
        // Only a template pulls in children, found by their ParentId. A variant passed on its own
        // is planned alone.
        if (product.Kind == ProductKind.VariantTemplate)
        {
            family.AddRange(await store.ListAsync(store.Query<Product>().Where(v => v.ParentId == product.Id && v.DeletedUtc == null), ct));
        }

        var ids = family.Select(p => p.Id).ToList();
        // Maps each family id to its name so the stock messages can name the exact member that
        // holds stock.
        var labelOf = family.ToDictionary(p => p.Id, p => p.Name);

        var blockers = new List<string>();

        // Quantity != 0 means negative stock blocks too, not only positive stock.
        var onHand = await store.ListAsync(store.Query<StockLevel>()
            .Where(s => ids.Contains(s.ProductId) && s.Quantity != 0), ct);
        foreach (var group in onHand.GroupBy(s => s.ProductId))
        {
            // Rows for one product are summed, so rows of 5 and -2 report 3; the 0.### format
            // shows at most three decimals and drops trailing zeros.
            blockers.Add($"{Capital(labelOf[group.Key])} tiene {group.Sum(s => s.Quantity):0.###} en existencia; déjela en 0 con un egreso o un ajuste");
        }

        // This query is not run on its own; it is composed as a subquery into the AnyAsync below,
        // as are the status filters for orders and counts further down.
        var inTransit = store.Query<StockTransfer>().Where(t => t.Status == TransferStatus.InTransit).Select(t => t.Id);
        if (await store.AnyAsync(store.Query<StockTransferLine>().Where(l => ids.Contains(l.ProductId) && inTransit.Contains(l.TransferId)), ct))
        {
            blockers.Add("hay un traslado en tránsito con este producto");
        }

        if (await store.AnyAsync(store.Query<Layaway>().Where(l => l.Status == LayawayStatus.Open
            && l.Lines.Any(x => ids.Contains(x.ProductId))), ct))
        {
            blockers.Add("está en un apartado vigente");
        }

        if (await store.AnyAsync(store.Query<SaleDraftLine>().Where(l => ids.Contains(l.ProductId)), ct))
        {
            blockers.Add("está en una venta en curso o en espera");
        }

        var openOrders = store.Query<DiningOrder>().Where(o => o.Status == DiningOrderStatus.Open || o.Status == DiningOrderStatus.BillRequested).Select(o => o.Id);
        if (await store.AnyAsync(store.Query<DiningOrderItem>().Where(i => ids.Contains(i.ProductId) && openOrders.Contains(i.OrderId)), ct))
        {
            blockers.Add("está en una cuenta de mesa abierta");
        }

        var openPurchaseOrders = store.Query<PurchaseOrder>().Where(o => o.Status == PurchaseOrderStatus.Draft || o.Status == PurchaseOrderStatus.Sent || o.Status == PurchaseOrderStatus.PartiallyReceived).Select(o => o.Id);
        // Only lines with units still due block, so an order line with 10 ordered and 10 received
        // does not stop the deletion.
        if (await store.AnyAsync(store.Query<PurchaseOrderLine>().Where(l => ids.Contains(l.ProductId) && openPurchaseOrders.Contains(l.PurchaseOrderId) && l.Quantity > l.Received), ct))
        {
            blockers.Add("tiene unidades pendientes en una orden de compra abierta");
        }

        var openCounts = store.Query<PhysicalCount>().Where(c => c.Status == PhysicalCountStatus.Open).Select(c => c.Id);
        if (await store.AnyAsync(store.Query<PhysicalCountLine>().Where(l => ids.Contains(l.ProductId) && openCounts.Contains(l.CountId)), ct))
        {
            blockers.Add("está en un conteo físico abierto");
        }

        // Se revisan contra las recetas y los combos VIGENTES.
        var liveKits = store.Query<Product>().Where(k => k.DeletedUtc == null && !ids.Contains(k.Id)).Select(k => k.Id);
        var referencingKits = await store.ListAsync(store.Query<KitComponent>()
            .Where(c => ids.Contains(c.ComponentId) && liveKits.Contains(c.KitId))
            .Join(store.Query<Product>(), c => c.KitId, k => k.Id, (c, k) => k.Name)
            .Distinct().Take(3), ct);
        if (referencingKits.Count > 0)
        {
            blockers.Add("es parte de la receta o el combo " + string.Join(", ", referencingKits));
        }

        if (await store.AnyAsync(store.Query<ModifierOption>()
            .Where(o => o.ProductId != null && ids.Contains(o.ProductId!.Value)), ct))
        {
            blockers.Add("lo usa una opción de modificador del restaurante; quítela primero");
        }

        // The offline-sale check runs only when no history was found. A true result switches apply
        // from removal to soft deletion.
        var keeps = await ProductHasHistoryAsync(ids, ct) || await MaybeInOfflineSaleAsync(family, ct);

        // Blockers are returned, not enforced here. Apply hides a product that figures in
        // documents and removes one that never did, with the rest of its family.
        return new Plan(product.Code + " " + product.Name, blockers, keeps, () =>
        {
            // Every family member gets the same treatment, and the clock is read when apply runs,
            // not when the plan is prepared.
            foreach (var p in family)
                if (keeps) p.MarkDeleted(actor.UserId, _clock.UtcNow); else store.Remove(p);
            return Task.CompletedTask;
        }, family.Count);
    }
}
