using System.Linq.Expressions;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

public sealed partial class CatalogService
{
    /// <summary>Searches the catalog by code / name / barcode / serial, with category, brand, flag and stock filters.</summary>
    public async Task<PagedResult<ProductDto>> SearchAsync(Actor actor, ProductQuery query, CancellationToken ct)
    {
        // The requested warehouse is checked against the actor before anything is queried. Stock
        // figures below are then scoped to it, or to the actor's allowed set when none is given.
        if (query.WarehouseId is { } filterWh)
            await warehouses.RequireWarehouseAsync(actor, filterWh, ct);
        var filterWarehouses = (await warehouses.ForAsync(actor, ct)).Warehouses;

        var q = data.Query<Product>().Where(p => p.DeletedUtc == null);

        // An explicit Status wins over IncludeInactive. With neither, only active products are
        // listed.
        var status = query.Status
            ?? (query.IncludeInactive ? ProductStatusFilter.All : ProductStatusFilter.Active);

        // A variant sits inside its parent's family: page the variants of that parent directly, so
        // search and the kind/stock filters don't hide the very rows the operator is drilling into.
        if (query.ParentId is { } parentId)
        {
            var variants = await VariantRowsAsync(
                parentId, status, ct, query.WarehouseId, filterWarehouses);
            // This returns early, so search, category, flag and stock filters never apply to the
            // variant page.
            return variants;
        }

        if (status == ProductStatusFilter.Active) q = q.Where(p => p.IsActive);
        else if (status == ProductStatusFilter.Inactive) q = q.Where(p => !p.IsActive);

        // Catalog mode is top-level: a search that hits a variant surfaces its parent row;
        // drilling into the variants themselves happens through ParentId.
        var topLevel = q.Where(p => p.ParentId == null);
        if (query.CategoryId is { } cat) q = q.Where(p => p.CategoryId == cat);
        if (query.BrandId is { } brand) q = q.Where(p => p.BrandId == brand);
        // Compared as ints taken first: EF cannot turn a contract enum into the domain one.
        if (query.Kind is { } kind && (int)kind is var kindValue)
            q = q.Where(p => (int)p.Kind == kindValue);
        if (query.TracksLots is { } lots) q = q.Where(p => p.TracksLots == lots);
        if (query.TracksSerials is { } serials) q = q.Where(p => p.TracksSerials == serials);
        if (query.QuickAccess is { } quick) q = q.Where(p => p.IsQuickAccess == quick);
        if (query.OnLabelScale is { } onScale)
            q = q.Where(p => p.Plu != null == onScale);
        if (query.TrackStock is { } track) q = q.Where(p => p.TrackStock == track);
        if (query.HasImage is { } img) q = q.Where(p => (p.ImageFile != null) == img);
        // Compared by numeric value, like Kind above.
        if (query.SellBy is { } sellBy && (int)sellBy is var sellByValue)
            q = q.Where(p => (int)p.SaleMode == sellByValue);
        // Stock rolls up the product's own levels plus its variants'. A product with no level rows
        // sums to 0, so it counts as out of stock.
        if (query.Stock is { } stock && stock != StockFilter.Any)
        {
            var levels = StockLevels(query.WarehouseId, filterWarehouses);
            var all = data.Query<Product>();
            q = stock switch
            {
                // Out of stock: tracked and nothing on hand, unit-level or any variant sibling.
                StockFilter.OutOfStock => q.Where(p =>
                    (p.TrackStock || p.Kind == ProductKind.VariantTemplate)
                    && levels.Where(l =>
                            l.ProductId == p.Id
                            || all.Any(v => v.Id == l.ProductId && v.ParentId == p.Id))
                        .Sum(l => l.Quantity) <= 0),
                // "Stocked": on hand, unit-level or any variant sibling, in the filter's scope.
                StockFilter.InStock => q.Where(p =>
                    levels.Where(l =>
                            l.ProductId == p.Id
                            || all.Any(v => v.Id == l.ProductId && v.ParentId == p.Id))
                        .Sum(l => l.Quantity) > 0),
                // Replenishment: tracked, with a minimum, and at or below it across the unit
                // and its variant siblings.
                _ => q.Where(p => (p.TrackStock || p.Kind == ProductKind.VariantTemplate)
                    && p.MinStock != null
                    && levels.Where(l =>
                            l.ProductId == p.Id
                            || all.Any(v => v.Id == l.ProductId && v.ParentId == p.Id))
                        .Sum(l => l.Quantity) <= p.MinStock),
            };
        }
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var s = query.Search.Trim();
            var serialsQuery = data.Query<SerialItem>();
            var key = await data.SearchKeyAsync(s, ct);
            // When a folded key exists, name and code match on it (the raw columns keep the
            // database's case- and accent-sensitive collation). Otherwise the raw text alone is used.
            if (key != null)
            {
                // Name and code match on the folded key; barcodes and
                // serials resolve to the products that own them.
                var owners = await BarcodeOwnersAsync(s, ct);
                // Serial owners join the barcode owners. A duplicate id is harmless because the
                // list is only used with Contains.
                owners.AddRange(await data.ListAsync(
                    serialsQuery.Where(x => x.Serial == s).Select(x => x.ProductId), ct));
                q = q.Where(p =>
                    p.NameKey.Contains(key)
                    || p.CodeKey.Contains(key)
                    || owners.Contains(p.Id)
                    || p.Plu == s);
            }
            else
            {
                q = q.Where(p => p.Name.Contains(s) || p.Code.Contains(s)
                    || p.Barcodes.Any(b => b.Code == s)
                    || p.Presentations.Any(x => x.Barcode == s)
                    || p.Plu == s
                    || serialsQuery
                        .Any(x => x.ProductId == p.Id && x.Serial == s));
            }

            var matched = q;
            // topLevel was taken before the kind, flag, stock and search filters and only carries
            // status and deletion. A parent therefore shows whenever it or any variant matches,
            // even if the parent itself fails those filters.
            q = topLevel.Where(p => matched.Any(m => m.Id == p.Id || m.ParentId == p.Id));
        }
        else
        {
            q = q.Where(p => p.ParentId == null);
        }

        // Counted before ordering and paging, so total is the full match count.
        var total = await data.CountAsync(q, ct);

        var taxNames = data.Query<TaxRate>();
        var stockLevels = StockLevels(query.WarehouseId, filterWarehouses);
        var allProducts = data.Query<Product>();

        // An unknown or empty SortBy falls back to name ascending.
        var ordered = query.SortBy switch
        {
            "Code" when !query.SortDesc => q.OrderBy(p => p.Code),
            "Code" => q.OrderByDescending(p => p.Code),
            "TaxName" when !query.SortDesc => q.OrderBy(p => taxNames
                .Where(t => t.Id == p.TaxRateId).Select(t => t.Name).FirstOrDefault()),
            "TaxName" => q.OrderByDescending(p => taxNames
                .Where(t => t.Id == p.TaxRateId).Select(t => t.Name).FirstOrDefault()),
            "Price" when !query.SortDesc => q.OrderBy(p => p.Price),
            "Price" => q.OrderByDescending(p => p.Price),
            "Cost" when !query.SortDesc => q.OrderBy(p => p.Cost),
            "Cost" => q.OrderByDescending(p => p.Cost),
            // Rolled up like the list's stock column: unit + variant siblings, scoped the same.
            "Stock" when !query.SortDesc => q.OrderBy(p => stockLevels
                .Where(l => l.ProductId == p.Id
                    || allProducts.Any(v => v.Id == l.ProductId && v.ParentId == p.Id))
                .Sum(l => l.Quantity)),
            "Stock" => q.OrderByDescending(p => stockLevels
                .Where(l => l.ProductId == p.Id
                    || allProducts.Any(v => v.Id == l.ProductId && v.ParentId == p.Id))
                .Sum(l => l.Quantity)),
            "Name" when query.SortDesc => q.OrderByDescending(p => p.Name),
            _ => q.OrderBy(p => p.Name),
        };

        // Ordering by Id breaks ties so pages don't overlap or skip rows. A negative Skip becomes
        // 0, and Take is clamped to 1–500: Take 0 gives 1 row, Take 1000 gives 500.
        var items = await data.ListAsync(ordered
            .ThenBy(p => p.Id)
            .Skip(Math.Max(0, query.Skip))
            .Take(Math.Clamp(query.Take, 1, 500)), ct);

        return new PagedResult<ProductDto>(await ToDtosAsync(items, ct,
            query.WarehouseId, filterWarehouses), total);
    }
}
