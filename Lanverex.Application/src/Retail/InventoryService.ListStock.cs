/*
 * Lists one page of stock rows for a search, optionally only nonzero quantities, with category
 * names resolved and each row's value as quantity times cost.
 */
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>Read-side queries for the Inventory screen.</summary>
public sealed partial class InventoryService
{
    public async Task<PagedResult<StockDto>> ListStockAsync(
        Actor actor, string? search, Guid? warehouseId, bool onlyWithStock, int skip, int take, CancellationToken ct)
    {
        var rows = await SearchAsync(search, warehouseId, actor, ct);
        if (onlyWithStock) rows = rows.Where(r => r.Quantity != 0);
        // Counted before paging, so the total covers every filtered row.
        var total = await dbContext.CountAsync(rows, ct);
        // Negative skip becomes 0, take is clamped to 1–1000, and Id breaks name ties to keep
        // pages stable.
        var page = await dbContext.ListAsync(
            rows.OrderBy(r => r.Name).ThenBy(r => r.Id).Skip(Math.Max(skip, 0)).Take(Math.Clamp(take, 1, 1000)), ct);
        var cats = await dbContext.ListAsync(dbContext.Query<Category>(), ct);
        var catNames = cats.ToDictionary(c => c.Id, c => c.Name);
        // A null or unknown category shows as a dash.
        var list = page.Select(x => new StockDto(
            x.Id, x.Code, x.Name, x.Unit,
            x.CategoryId == null ? "—" : catNames.GetValueOrDefault(x.CategoryId.Value, "—"),
            x.Quantity, x.Cost, x.Quantity * x.Cost)).ToList();
        return new PagedResult<StockDto>(list, total);
    }
}
