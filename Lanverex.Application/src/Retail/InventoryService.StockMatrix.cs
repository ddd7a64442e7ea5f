/*
 * Builds a paged stock grid of active, stock-tracked, non-service products against the active
 * warehouses the actor's stock sites allow. It resolves sites and branch access first, then loads
 * ordered warehouse columns and filters the product query by category, search text and optional
 * nonzero stock. It then counts and pages that query, and loads stock levels only for that page's
 * products and those warehouses.
 */
using Microsoft.Extensions.Logging;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>Reglas de movimientos de inventario.</summary>
public sealed partial class InventoryService
{
    /// <summary>Matriz de stock de productos con stock controlado (sin servicios) por producto × bodega.
    /// <paramref name="branchId"/> filtra stock por bodegas de esa sucursal;
    /// si el sitio no la incluye, la sucursal debe ser visible para el actor. <paramref name="categoryId"/> filtra
    /// por categoría. <paramref name="search"/> filtro AND sobre nombre/código, o por código de barras exacto.</summary>
    public async Task<StockMatrixDto> StockMatrixAsync(Actor actor, Guid? branchId = null, Guid? categoryId = null, string? search = null,
        bool onlyWithStock = false, int skip = 0, int take = 500, CancellationToken ct = default)
    {
        var sites = await StockSitesAsync(actor, ct);
        // When the requested branch lies outside the actor's stock sites, access is left to the
        // branch guard check instead.
        if (branchId.HasValue && !sites.AllowsBranch(branchId.Value)) await branchGuard.RequireBranchAsync(actor, branchId.Value, ct);

        var branches = (await dataStore.ListAsync(dataStore.Query<Branch>().Where(b => b.IsActive), ct))
            .ToDictionary(b => b.Id, b => b.Name);

        // Warehouses whose branch is not in the active-branch dictionary are dropped before
        // ordering, because the ordering reads its name from that dictionary. Columns sort by
        // branch name, then default warehouse first, then warehouse name.
        var warehouses = (await dataStore.ListAsync(sites.Of(dataStore.Query<Warehouse>())
            .Where(w => w.IsActive && (branchId == null || w.BranchId == branchId)), ct))
            .Where(w => branches.ContainsKey(w.BranchId)).OrderBy(w => branches[w.BranchId])
            .ThenByDescending(w => w.IsDefault).ThenBy(w => w.Name).ToList();
        var warehouseIds = warehouses.Select(w => w.Id).ToList();

        var productQuery = dataStore.Query<Product>().Where(p => p.TrackStock && p.IsActive && p.Kind != ProductKind.Service);
        if (categoryId.HasValue)
        {
            var cat = categoryId.Value;
            productQuery = productQuery.Where(p => p.CategoryId == cat);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            var nameKey = await dataStore.SearchKeyAsync(s, ct);
            // With a search key, a product matches on key plus text in its name or code, or by
            // exact barcode through product ids loaded beforehand. Without a key, only plain text
            // and barcode matching apply.
            if (nameKey != null)
            {
                var owners = await dataStore.ListAsync(dataStore.ReadOnly<ProductBarcode>().Where(b => b.Code == s).Select(b => b.ProductId), ct);
                productQuery = productQuery.Where(p => (p.NameKey!.Contains(nameKey) && p.Name.Contains(s)) || (p.CodeKey!.Contains(nameKey) && p.Code.Contains(s)) || owners.Contains(p.Id));
            }
            else
            {
                productQuery = productQuery.Where(p => p.Name.Contains(s) || p.Code.Contains(s) || p.Barcodes.Any(b => b.Code == s));
            }
        }

        if (onlyWithStock)
        {
            var levels = dataStore.Query<StockLevel>();
            productQuery = productQuery.Where(p => levels.Any(l => l.ProductId == p.Id && warehouseIds.Contains(l.WarehouseId) && l.Quantity != 0));
        }

        // The total counts the whole filtered set before paging, so callers can page through it.
        var total = await dataStore.CountAsync(productQuery, ct);
        // A negative skip becomes 0 and take is clamped to 1..500, so take 0 gives 1 and take 1000
        // gives 500. Ordering by Id after Name keeps pages stable when names tie.
        var products = await dataStore.ListAsync(productQuery.OrderBy(p => p.Name).ThenBy(p => p.Id)
            .Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 500)), ct);
        var ids = products.Select(p => p.Id).ToList();

        var stock = (await dataStore.ListAsync(dataStore.Query<StockLevel>()
            .Where(l => ids.Contains(l.ProductId) && warehouseIds.Contains(l.WarehouseId)), ct))
            .ToDictionary(l => (l.ProductId, l.WarehouseId), l => l.Quantity);
        var categories = (await dataStore.ListAsync(dataStore.Query<Category>(), ct))
            .ToDictionary(c => c.Id, c => c.Name);
        // A missing stock level reads as 0, so each row holds one quantity per warehouse column in
        // column order. For example, quantities 3 and 0 at cost 2.5 give a total of 3 and a value
        // of 7.5.
        var rows = products.Select(p => (p, q: warehouses.Select(w => stock.GetValueOrDefault((p.Id, w.Id))).ToList()))
            .Select(x => new StockMatrixRowDto(x.p.Id, x.p.Code, x.p.Name, x.p.Unit,
                x.p.CategoryId is { } cid && categories.TryGetValue(cid, out var catName) ? catName : null, x.p.Cost,
                x.p.MinStock, x.q, x.q.Sum(), x.q.Sum() * x.p.Cost)).ToList();
        var warehouseColumns = warehouses.Select(w => new StockByWarehouseDto(w.Id, w.Name, w.BranchId,
            branches.TryGetValue(w.BranchId, out var bn) ? bn : w.Name, 0m)).ToList();
        return new StockMatrixDto(warehouseColumns, rows, total);
    }
}
