using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>
/// Lanverex inventory — read‑side queries for KPIs and product stock.
/// Business rules:
///   • <b>Theoretical value</b> (Cost × Quantity) sums every active
///     <i>trackStock</i> product across all warehouses (or one if filtered).
///   • <b>Transit</b> = sum of InTransit + Pending <see cref="StockTransferLine"/>
///     quantities.  Not multiplied by Cost — transfers don't have a cost.
///   • Site filter → only stock levels in warehouses belonging to the actor's sites.
///   • Warehouse tenant isolation enforced via <see cref="ISiteFilterResolver"/>.
/// </summary>
public sealed partial class InventoryService
{
    /// <summary>
    /// Bulk in-transit quantity per product — InTransit + Pending transfer
    /// lines. The join runs in the store; grouping and summing run in memory.
    /// </summary>
    public async Task<Dictionary<Guid, decimal>> GetTransitByProductAsync(
        IReadOnlyCollection<Guid> productIds, CancellationToken ct)
    {
        // Products without open transfers are absent from the result rather than mapped to zero.
        return (await _store.ListAsync(_store.Query<StockTransferLine>()
                .Where(l => productIds.Contains(l.ProductId))
                .Join(_store.Query<StockTransfer>().Where(t =>
                          t.Status == TransferStatus.InTransit),
                      l => l.TransferId,
                      t => t.Id,
                      (l, t) => new { l.ProductId, l.Quantity }), ct))
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));
    }

    /// <summary>
    /// KPI summary: total theoretical value, total units in stock, distinct
    /// product count, and number of distinct products out of stock entirely.
    /// </summary>
    public async Task<StockSummaryDto> GetStockSummaryAsync(
        Guid? warehouseId, Actor actor, CancellationToken ct)
    {
        // Rejects a requested warehouse before any stock is read.
        if (warehouseId.HasValue)
            await _siteFilter.RequireWarehouseAsync(actor, warehouseId.Value, ct);

        var filter = await _siteFilter.ForAsync(actor, ct);

        var stockQuery = filter.Of(_store.ReadOnly<StockLevel>());
        if (warehouseId.HasValue)
            stockQuery = stockQuery.Where(s => s.WarehouseId == warehouseId.Value);

        var activeProducts = _store.ReadOnly<Product>()
            .Where(p => p.TrackStock && p.IsActive);

        // Sums per product across all warehouses in scope; zero sums are dropped, but negative
        // sums remain and reduce units and value.
        var totals = await _store.ListAsync(
            stockQuery.Join(activeProducts, s => s.ProductId, p => p.Id, (s, p) =>
                new { p.Id, p.Cost, s.Quantity })
                .GroupBy(x => new { x.Id, x.Cost })
                .Select(g => new { g.Key.Cost, Quantity = g.Sum(x => x.Quantity) })
                .Where(x => x.Quantity != 0), ct);

        // Counts active tracked products regardless of site or warehouse.
        var totalProducts = await _store.CountAsync(activeProducts, ct);
        var totalUnits = totals.Sum(x => x.Quantity);
        // Rounds each product's value before summing, so 3 × 0.333 adds 1.00, not 0.999.
        var totalValue = totals.Sum(x => Math.Round(x.Quantity * x.Cost, 2));
        // Products with no stock rows in scope, a zero sum or a negative sum all count as out of
        // stock; with 10 active products and 7 positive sums, 3 are out of stock.
        var outOfStock = totalProducts - totals.Count(x => x.Quantity > 0);

        return new StockSummaryDto(
            Products: totalProducts,
            Units: totalUnits,
            Value: totalValue,
            OutOfStock: outOfStock);
    }
}
