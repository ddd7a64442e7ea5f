/*
 * Decides whether a warehouse can be deleted and how. Preview loads a live warehouse, collects
 * Spanish blocker messages for open business tied to it, and checks whether any history rows still
 * reference it. It returns these in a Plan together with the local ApplyAsync delegate. ApplyAsync
 * captures the same id, actor and token, reloads the warehouse and repeats every check, throwing a
 * conflict if any blocker remains. It then hard-removes a warehouse with no history or
 * soft-deletes one that has it, and records an audit entry either way.
 */
using Lanverex.Domain.Auditing;
using System.Linq;

using System.Linq.Expressions;
using Lanverex.Application.Abstractions;

using Lanverex.Domain.Integrations;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class MasterDeletionService
{
    /// <summary>
    /// What deleting a bodega would cost — its blockers (open business it would orphan), whether its
    /// history keeps it, and a delete delegate that re-runs the same checks.
    /// </summary>
    private async Task<Plan> Preview(Guid id, Actor actor, CancellationToken ct)
    {
        // Warehouses with DeletedUtc set count as absent, so previewing an already soft-deleted
        // warehouse throws NotFound.
        var warehouse = await _data.FirstOrDefaultAsync(_data.Query<Warehouse>()
            .Where(w => w.Id == id && w.DeletedUtc == null), ct)
            ?? throw AppException.NotFound("warehouse.not_found", "La bodega no existe.");

        // Blockers do not stop the preview; they are only returned so the caller can show them,
        // while ApplyAsync turns the same conditions into a conflict.
        var blockers = new List<string>();
        if (warehouse.IsDefault)
            blockers.Add("es la bodega de donde vende su sucursal; marque otra como bodega de venta primero");
        // Counts product rows with any nonzero quantity, negatives included. For example, rows
        // with quantities 5, 0 and -2 give 2, reported as "tiene existencias de 2 producto(s)".
        var stock = await _data.CountAsync(_data.Query<StockLevel>().Where(s => s.WarehouseId == id && s.Quantity != 0), ct);
        if (stock > 0) blockers.Add($"tiene existencias de {stock} producto(s); trasládelas o déjelas en 0");
        bool serials = await _data.AnyAsync(_data.Query<SerialItem>()
            .Where(s => s.WarehouseId == id && (s.Status == SerialStatus.InStock || s.Status == SerialStatus.Returned)), ct);
        if (serials) blockers.Add("tiene seriales disponibles");
        // Status value 1 is the one reported as a transfer in transit, and the warehouse may be
        // either the source or the destination.
        bool transfer = await _data.AnyAsync(_data.Query<StockTransfer>()
            .Where(t => (int)t.Status == 1 && (t.FromWarehouseId == id || t.ToWarehouseId == id)), ct);
        if (transfer) blockers.Add("tiene un traslado en tránsito");
        bool count = await _data.AnyAsync(_data.Query<PhysicalCount>()
            .Where(c => c.WarehouseId == id && (int)c.Status == 1), ct);
        if (count) blockers.Add("tiene un conteo físico abierto");
        // Purchase order status values 1, 2 and 3 all count as an open order.
        bool po = await _data.AnyAsync(_data.Query<PurchaseOrder>()
            .Where(o => o.WarehouseId == id && ((int)o.Status == 1 || (int)o.Status == 2 || (int)o.Status == 3)), ct);
        if (po) blockers.Add("tiene una orden de compra abierta");
        bool layaway = await _data.AnyAsync(_data.Query<Layaway>()
            .Where(l => l.WarehouseId == id && (int)l.Status == 1), ct);
        if (layaway) blockers.Add("tiene un apartado vigente");
        // Every unrevoked integration with a warehouse list is loaded, and the id match on the
        // next line runs in memory rather than in the query.
        var integrations = await _data.ListAsync(_data.Query<Integration>()
            .Where(i => i.WarehouseIds != null && i.RevokedUtc == null), ct);
        // At most three matching integration names are joined into the message, so a warehouse
        // listed by five integrations names only the first three.
        var integrationNames = integrations.Where(i => i.WarehouseIds!.Contains(id.ToString())).Select(i => i.Name).Take(3).ToList();
        if (integrationNames.Count > 0) blockers.Add($"es la única bodega de la integración {string.Join(", ", integrationNames)}; asígnele otra");
        // The || short-circuits, so the first history table with a match ends the checks. A match
        // on any of them means the warehouse is kept as a soft-deleted row.
        bool keeps = await _data.AnyAsync(_data.Query<StockMovement>().Where(m => m.WarehouseId == id), ct)
            || await _data.AnyAsync(_data.Query<StockTransfer>().Where(t => t.FromWarehouseId == id || t.ToWarehouseId == id), ct)
            || await _data.AnyAsync(_data.Query<PurchaseOrder>().Where(o => o.WarehouseId == id), ct)
            || await _data.AnyAsync(_data.Query<PhysicalCount>().Where(c => c.WarehouseId == id), ct)
            || await _data.AnyAsync(_data.Query<Layaway>().Where(l => l.WarehouseId == id), ct)
            || await _data.AnyAsync(_data.Query<SerialItem>().Where(s => s.WarehouseId == id), ct);
        // The returned plan carries the delegate without running it; nothing is changed until the
        // caller invokes ApplyAsync.
        return new Plan(warehouse.Name, blockers, keeps, ApplyAsync, 0, null);

        // The checks are repeated at apply time, so business opened after the preview still blocks
        // the delete.
        async Task ApplyAsync()
        {
            // Reloading also catches a warehouse deleted since the preview, which raises NotFound
            // instead of deleting twice.
            var target = await _data.FirstOrDefaultAsync(_data.Query<Warehouse>()
                .Where(w => w.Id == id && w.DeletedUtc == null), ct)
                ?? throw AppException.NotFound("warehouse.not_found", "La bodega no existe.");
            var reasons = new List<string>();
            if (target.IsDefault) reasons.Add("es la bodega de donde vende su sucursal; marque otra como bodega de venta primero");
            var stockedProducts = await _data.CountAsync(_data.Query<StockLevel>().Where(s => s.WarehouseId == id && s.Quantity != 0), ct);
            if (stockedProducts > 0) reasons.Add($"tiene existencias de {stockedProducts} producto(s); trasládelas o déjelas en 0");
            bool hasSerials = await _data.AnyAsync(_data.Query<SerialItem>()
                .Where(s => s.WarehouseId == id && (s.Status == SerialStatus.InStock || s.Status == SerialStatus.Returned)), ct);
            if (hasSerials) reasons.Add("tiene seriales disponibles");
            bool hasTransferInTransit = await _data.AnyAsync(_data.Query<StockTransfer>()
                .Where(t => (int)t.Status == 1 && (t.FromWarehouseId == id || t.ToWarehouseId == id)), ct);
            if (hasTransferInTransit) reasons.Add("tiene un traslado en tránsito");
            bool hasOpenCount = await _data.AnyAsync(_data.Query<PhysicalCount>()
                .Where(c => c.WarehouseId == id && (int)c.Status == 1), ct);
            if (hasOpenCount) reasons.Add("tiene un conteo físico abierto");
            bool hasOpenOrder = await _data.AnyAsync(_data.Query<PurchaseOrder>()
                .Where(o => o.WarehouseId == id && ((int)o.Status == 1 || (int)o.Status == 2 || (int)o.Status == 3)), ct);
            if (hasOpenOrder) reasons.Add("tiene una orden de compra abierta");
            bool hasOpenLayaway = await _data.AnyAsync(_data.Query<Layaway>()
                .Where(l => l.WarehouseId == id && (int)l.Status == 1), ct);
            if (hasOpenLayaway) reasons.Add("tiene un apartado vigente");
            var integrations = await _data.ListAsync(_data.Query<Integration>()
                .Where(i => i.WarehouseIds != null && i.RevokedUtc == null), ct);
            var integrationNames = integrations.Where(i => i.WarehouseIds!.Contains(id.ToString())).Select(i => i.Name).Take(3).ToList();
            if (integrationNames.Count > 0) reasons.Add($"es la única bodega de la integración {string.Join(", ", integrationNames)}; asígnele otra");
            // All reasons are reported at once. For example, two reasons A and B give "No se puede
            // eliminar la bodega · A · B".
            if (reasons.Count > 0) throw AppException.Conflict("warehouse.has_open_business", "No se puede eliminar la bodega · " + string.Join(" · ", reasons));
            // This is evaluated again here instead of reusing the preview's value, because history
            // may have been added since then.
            bool keeps = await _data.AnyAsync(_data.Query<StockMovement>().Where(m => m.WarehouseId == id), ct)
                || await _data.AnyAsync(_data.Query<StockTransfer>().Where(t => (t.FromWarehouseId == id || t.ToWarehouseId == id)), ct)
                || await _data.AnyAsync(_data.Query<PurchaseOrder>().Where(o => o.WarehouseId == id), ct)
                || await _data.AnyAsync(_data.Query<PhysicalCount>().Where(c => c.WarehouseId == id), ct)
                || await _data.AnyAsync(_data.Query<Layaway>().Where(l => l.WarehouseId == id), ct)
                || await _data.AnyAsync(_data.Query<SerialItem>().Where(s => s.WarehouseId == id), ct);
            // A warehouse with no referencing rows is removed outright. Otherwise it is only
            // marked deleted, so the rows that point to it keep a valid target.
            if (!keeps)
            {
                _data.Remove(target);
            }
            else
            {
                // Records who deleted it and when. Setting DeletedUtc also hides it from the
                // lookups above.
                target.MarkDeleted(actor.UserId, _clock.UtcNow);
            }
            // Both paths write the same audit action. Only the detail text differs, adding the
            // retained-history note when the warehouse was soft-deleted, and a null terminal is
            // stored as an empty string.
            _audit.Add(new AuditEntry(_clock.UtcNow, "warehouse.deleted", actor.UserId, null, actor.Terminal ?? "",
                keeps ? $"{target.Name}: retiró (tiene movimientos de historial)" : target.Name));
        }
    }
}
