namespace Lanverex.Application.Reporting;

using Abstractions;
using Domain.Catalog;
using Domain.Inventory;

/// <summary>
/// Inventory valuation as of "now": on-hand quantity per Product × Warehouse.
/// With FIFO the value is the quantity at the average cost of the remaining cost
/// layers; with any other costing (or a layer-less line) from the CURRENT product
/// cost. Stock in transit between warehouses is reported without a warehouse at
/// the current product cost.
/// </summary>
public static class StockValuation
{
    /// <summary>
    /// Zero quantity yields a unit cost of 0 instead of dividing by zero.
    /// </summary>
    public sealed record Position(Guid ProductId, Guid? WarehouseId, decimal Quantity, decimal Value,
        decimal? LayerCost = null)
    { public decimal UnitCost => Quantity == 0 ? 0 : Math.Round(Value / Quantity, 2); }

    public static async Task<List<Position>> NowAsync(
        IDataStore data, IReadOnlyDictionary<Guid, Product> products, bool fifo,
        Guid? warehouseId, CancellationToken ct)
    {
        var q = data.Query<StockLevel>();
        if (warehouseId is { } w)
            q = q.Where(l => l.WarehouseId == w);
        // Products missing from the dictionary are dropped, so the lookup below cannot throw.
        var levels = (await data.ListAsync(q, ct))
            .Where(l => products.ContainsKey(l.ProductId)).ToList();
        var ids = levels.Select(l => l.ProductId).Distinct().ToList();

        var layers = (await data.ListAsync(
            data.Query<CostLayer>().Where(l => l.Remaining > 0 && ids.Contains(l.ProductId)), ct))
            .GroupBy(l => (l.ProductId, l.WarehouseId))
            .ToDictionary(g => g.Key, g => (rem: g.Sum(l => l.Remaining), val: g.Sum(l => l.Remaining * l.UnitCost)));

        var result = levels.Select(l =>
        {
            var product = products[l.ProductId];
            // Average of the remaining layers, rounded to cents: 3 left at 10.00 and 2 at 12.50
            // give 55 / 5 = 11.00. Without layers for this product and warehouse, the current
            // product cost is used.
            var unit = layers.TryGetValue((l.ProductId, l.WarehouseId), out var ly) && ly.rem > 0
                ? Math.Round(ly.val / ly.rem, 2) : product.Cost;
            // LayerCost always carries that unit, but Value only uses it under FIFO.
            return new Position(l.ProductId, l.WarehouseId, l.Quantity,
                l.Quantity * (fifo ? unit : product.Cost), unit);
        }).ToList();

        // Transit rows have no warehouse, so they are added only when no warehouse filter is
        // given.
        if (warehouseId is null)
        {
            var inTransit = (await data.ListAsync(
                data.Query<StockTransferLine>()
                    .Join(data.Query<StockTransfer>()
                            .Where(x => x.Status == TransferStatus.InTransit),
                        l => l.TransferId, x => x.Id, (l, x) => new { l.ProductId, l.Quantity }), ct))
                .Where(x => products.ContainsKey(x.ProductId))
                .GroupBy(x => x.ProductId)
                .Select(g => (g.Key, Qty: g.Sum(x => x.Quantity)))
                .Where(x => x.Qty != 0)
                .Select(x => new Position(x.Key, null, x.Qty, x.Qty * products[x.Key].Cost, products[x.Key].Cost));
            result.AddRange(inTransit);
        }
        return result;
    }

    /// <summary>
    /// Reconstructed on-hand as of a past INSTANT <paramref name="endUtc"/> — running
    /// position per product × warehouse from the movements before that instant.
    /// </summary>
    public static async Task<List<Position>> AtAsync(
        IDataStore data, DateTime endUtc, Guid? warehouseId, CancellationToken ct)
    {
        // Strictly before endUtc, so a movement stamped exactly at endUtc is excluded.
        var q = data.Query<StockMovement>().Where(m => m.OccurredUtc < endUtc);
        if (warehouseId is { } w)
            q = q.Where(m => m.WarehouseId == w);
        // Movements keep their quantity signed (entries positive, exits negative), so the position
        // is their sum, each valued at its own unit cost.
        var rows = await data.ListAsync(
            q.GroupBy(m => new { m.ProductId, m.WarehouseId })
             .Select(g => new
             {
                 g.Key.ProductId, g.Key.WarehouseId,
                 Qty = g.Sum(m => m.Quantity),
                 Value = g.Sum(m => m.Quantity * m.UnitCost)
             }), ct);
        // Rows are kept unless both quantity and value are zero; LayerCost stays null.
        return rows.Where(x => x.Qty != 0 || x.Value != 0)
           .Select(x => new Position(x.ProductId, x.WarehouseId, x.Qty, x.Value)).ToList();
    }

    private static readonly MovementType[] Transfers = [MovementType.TransferOut, MovementType.TransferIn];
}
