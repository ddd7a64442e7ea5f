/*
 * Posts a batch of stock entries. Lines for products that do not track stock, or that have no
 * positive quantity, are dropped. Stock levels, in-transit quantities and negative cost layers are
 * loaded once for all products involved. Each line then gets a stock level, settles its negative
 * layers, adds a new layer for any leftover quantity and records a movement.
 */
using Microsoft.Extensions.Logging;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

public sealed partial class InventoryService
{

    // Entrada masiva de existencia.
    public async Task PostBulkEntryAsync(IReadOnlyList<(Product product, Guid warehouseId, decimal qty)> entries,
        string documentNumber, MovementType type, Guid? documentId, string? reason, Guid userId, CancellationToken ct = default)
    {
        var lines = entries.Where(e => e.product.TrackStock && e.qty > 0).ToList();
        if (lines.Count == 0) return;
        // Rejects the whole batch before anything is added if any product tracks lots or serials.
        if (lines.Select(e => e.product).FirstOrDefault(p => p.TracksLots || p.TracksSerials) is { } lotted)
            throw new AppException(AppErrorKind.Validation, "inventory.lots_required",
                $"{lotted.Name} controla lotes o series: cargue su existencia desde Lotes y series.");
        var ids = lines.Select(e => e.product.Id).Distinct().ToList();
        var stock = await _db.ListAsync(_db.Query<StockLevel>().Where(s => ids.Contains(s.ProductId)), ct);
        var inTransit = await InTransitAsync(ids, ct);
        var layers = await _db.ListAsync(_db.Query<CostLayer>().Where(l => ids.Contains(l.ProductId) && l.Remaining < 0), ct);
        var now = _clock.UtcNow;
        foreach (var (product, warehouseId, qty) in lines)
        {
            var level = stock.FirstOrDefault(l => l.ProductId == product.Id && l.WarehouseId == warehouseId);
            if (level is null)
            {
                level = new StockLevel(product.Id, warehouseId);
                _db.Add(level);
                // Adding to the loaded list lets a later line for the same product and warehouse
                // reuse this level.
                stock.Add(level);
            }
            // This is the product's total across every warehouse plus its in-transit quantity, not
            // only the target warehouse.
            var previous = stock.Where(l => l.ProductId == product.Id).Sum(l => l.Quantity)
                           + inTransit.GetValueOrDefault(product.Id);
            var sourceCost = product.Cost;
            var consumed = Lanverex.Domain.Inventory.CostLayer.Settle(layers.Where(l => l.ProductId == product.Id && l.WarehouseId == warehouseId), qty);
            // For example, with qty 10 and 4 consumed, a layer of 6 is added at product cost. If
            // all 10 are consumed, no layer is added.
            if (qty > consumed) _db.Add(new Lanverex.Domain.Inventory.CostLayer(product.Id, warehouseId, now, qty - consumed, sourceCost, documentNumber));
            _db.Add(StockMovement.Record(product, level, type, qty, sourceCost, now, documentNumber, documentId, reason, userId, totalQuantityBefore: previous));
        }
    }
}
