using Lanverex.Application.Abstractions;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>
/// Coordinates stock records (<see cref="LotStock"/>) and their movement log
/// (<see cref="LotMovement"/>). Quantity is denormalized on the stock record and
/// kept in sync here. Lot selection is simple FEFO (first-expire-first-out).
/// </summary>
public sealed partial class InventoryService
{
    /// <summary>
    /// Reduces stock for a product, lot by lot in FEFO order (soonest expiration
    /// first; lots without expiration last). Used at POS checkout, where the cashier doesn't
    /// choose the lot. <paramref name="forcedLot"/> pins the whole decrement to a
    /// single lot. The caller owns the surrounding context transaction.
    /// </summary>
    public async Task<List<(Guid? LotId, decimal Quantity)>> DecrementFefoAsync(
        Product product, Guid warehouseId, Guid? forcedLot, decimal quantity, CancellationToken ct = default)
    {
        // A pinned lot takes the whole quantity without its stock being read, so it may exceed
        // what that lot holds.
        if (forcedLot is not null)
            return [(forcedLot.Value, quantity)];

        var lots = await db.ListAsync(
            db.Query<Lot>().Where(l => l.ProductId == product.Id), ct);
        var lotIds = lots
            .Select(l => l.Id)
            .ToList();
        // Stock records at zero or below are never drawn from.
        var stocks = await db.ListAsync(
            db.Query<LotStock>().Where(s =>
                lotIds.Contains(s.LotId) && s.WarehouseId == warehouseId && s.Quantity > 0), ct);

        // Lots without expiry sort last, and the lot number fixes the order among equal dates.
        var fefo = stocks
            .Join(lots, s => s.LotId, l => l.Id, (s, l) => (Stock: s, Lot: l))
            .OrderBy(x => x.Lot.ExpiresOn ?? DateOnly.MaxValue)
            .ThenBy(x => x.Lot.Number)
            .ToList();

        var result = new List<(Guid?, decimal)>();
        var remaining = quantity;

        foreach (var (stock, lot) in fefo)
        {
            var take = Math.Min(stock.Quantity, remaining);
            result.Add((lot.Id, take));
            remaining -= take;
            if (remaining == 0) break;
        }

        // With no stocked lots, LastOrDefault yields a default tuple whose Lot is null, so the
        // choice falls to lots holding no stock here. The last FEFO lot can appear twice: stocks
        // A=3 and B=5 with quantity 10 give (A,3), (B,5), (B,2).
        if (remaining > 0)
        {
            // Not enough tracked stock — push the remainder onto the latest lot
            // (or lotless when there are no lotted stock records at all).
            var overflow = fefo.LastOrDefault().Lot
                           ?? lots.OrderBy(l => l.ExpiresOn ?? DateOnly.MaxValue)
                               .ThenBy(l => l.Number)
                               .LastOrDefault()
                           ?? await NoLotAsync(product, ct);
            result.Add((overflow.Id, remaining));
        }

        return result;
    }
}
