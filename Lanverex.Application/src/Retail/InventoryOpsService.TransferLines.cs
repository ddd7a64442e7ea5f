/*
 * Moves stock between warehouses in two phases and turns stock shortages into display records.
 * Dispatch checks both warehouses and each requested line, records an outgoing movement at the
 * source, and copies the resulting quantities, costs, lots and normalized serials onto the
 * transfer as lines. Receive replays those stored lines as incoming movements at a target
 * warehouse, so it depends on dispatch having filled the transfer. Shortage conversion loads
 * products, warehouse names, stock levels and user names once, then maps every shortage with them.
 */
using Microsoft.Extensions.Logging;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Accounting;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>Conteo, traslados y alertas de inventario.</summary>
public sealed partial class InventoryOpsService
{
    // ------------------------------------------------------------ Traslados
    private async Task DispatchTransferLinesAsync(Contracts.TransferRequest r, StockTransfer transfer, Actor actor, CancellationToken ct)
    {
        var warehouses = await _db.ListAsync(_db.Query<Warehouse>().Where(w => (w.Id == r.FromWarehouseId || w.Id == r.ToWarehouseId) && w.IsActive), ct);

        // Both ids must match active warehouses. If the source equals the destination, the query
        // returns a single row, so this check also rejects same-warehouse transfers.
        if (warehouses.Count != 2)
            throw AppException.NotFound("warehouse.not_found", "Origen o destino no válido.");

        foreach (var tl in r.Lines)
        {
            var product = await _inventory.RequireProductAsync(tl.ProductId, ct);

            if (!product.TrackStock)
                throw new AppException(AppErrorKind.Validation, "transfer.no_stock", $"{product.Name} no controla inventario.");

            // Cantidad no positiva: rechazarla antes de moverla.
            if (tl.Quantity <= 0)
                throw new AppException(AppErrorKind.Validation, "transfer.quantity", "Las cantidades deben ser mayores que cero.");

            // The quantity is negated to take stock out of the source, and the destination id
            // travels in the options. The returned record supplies the unit cost and the lots
            // consumed.
            var stock = await _inventory.RecordAsync(product, r.FromWarehouseId, MovementType.TransferOut, -tl.Quantity,
                entryCost: null, documentNumber: transfer.Number, documentId: transfer.Id,
                reason: "Traslado a " + warehouses.First(w => w.Id == r.ToWarehouseId).Name,
                userId: actor.UserId, ct: ct,
                options: new StockOptions(null, null, null, tl.Serials, null, null, r.ToWarehouseId, null, null));

            // La copia de seriales que viaja al destino queda en mayúsculas canónicas.
            var serials = tl.Serials is { Count: > 0 }
                ? string.Join(',', tl.Serials.Select(x => x.Trim().ToUpperInvariant()))
                : null;

            // Without lots, one line carries the full quantity. Otherwise there is one line per
            // lot consumed: 10 units drawn as 6 and 4 from two lots become two lines, and each
            // line repeats the same serial list.
            if (stock.Lots.Count == 0)
            {
                transfer.AddLine(product, tl.Quantity, stock.UnitCost, null, serials);
            }
            else
            {
                foreach (var (lotId, quantity) in stock.Lots)
                    transfer.AddLine(product, quantity, stock.UnitCost, lotId, serials);
            }
        }
    }

    private async Task ReceiveTransferLinesAsync(StockTransfer transfer, Guid target, string reason, Actor actor, CancellationToken ct)
    {
        foreach (var line in transfer.Lines.ToList())
        {
            var product = await _inventory.RequireProductAsync(line.ProductId, ct);
            // Serials joined with commas at dispatch are split back here. Empty entries are
            // dropped, and a null list stays null.
            var serialIds = line.Serials?.Split(',', StringSplitOptions.RemoveEmptyEntries);
            // The lot and the unit cost recorded at dispatch are passed on, so the target receives
            // each unit at the cost it left with.
            await _inventory.RecordAsync(product, target, MovementType.TransferIn, line.Quantity,
                entryCost: null, documentNumber: transfer.Number, documentId: transfer.Id,
                reason: reason, userId: actor.UserId, ct: ct,
                options: new StockOptions(null, null, line.LotId, serialIds, line.UnitCost, null, null, null, null));
        }
    }

    // ------------------------------------------------------------ Alertas
    private async Task<List<ShortageDto>> ToShortageDtosAsync(IReadOnlyList<StockShortage> shortages, CancellationToken ct)
    {
        // An empty input returns before any query runs.
        if (shortages.Count == 0)
            return new List<ShortageDto>();

        var productIds = shortages.Select(s => s.ProductId).Distinct().ToList();

        var products = (await _db.ListAsync(_db.Query<Product>().Where(p => productIds.Contains(p.Id)), ct))
            .ToDictionary(p => p.Id);

        // All warehouses are loaded, inactive ones included, so a name resolves for any shortage.
        var warehouses = (await _db.ListAsync(_db.Query<Warehouse>(), ct))
            .ToDictionary(w => w.Id, w => w.Name);

        // Quantities are keyed by the (product, warehouse) pair.
        var stock = (await _db.ListAsync(_db.Query<StockLevel>().Where(s => productIds.Contains(s.ProductId)), ct))
            .ToDictionary(s => (s.ProductId, s.WarehouseId), s => s.Quantity);

        var users = await _inventory.UserNamesAsync(ct);

        return shortages.Select(s => ToShortageDto(s, products, warehouses, stock, users)).ToList();
    }
}
