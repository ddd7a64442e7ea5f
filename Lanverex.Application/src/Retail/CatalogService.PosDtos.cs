using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Currencies;

namespace Lanverex.Application.Retail;

/// <summary>
/// Servicio de consulta de catálogo para el Punto de Venta: productos y
/// jerarquía (producto → subproductos).
/// </summary>
public sealed partial class CatalogService {
    /// <summary>
    /// Si se pasa la caja (terminal), informa el stock del DEPÓSITO
    /// asignado a esa caja (cada caja consulta su depósito; no siempre
    /// es el predeterminado).
    /// </summary>
    public async Task<List<PosProductDto>> ToPosDtosAsync(IReadOnlyList<Product> products, CancellationToken ct, Guid? registerId = null) {
        // Stock del depósito asignado a la caja, si se indicó una caja existente.
        Guid? warehouse = null;
        // The warehouse is set only when the register exists. An unknown or absent register passes
        // null to StockByProductAsync.
        if (registerId is Guid rid && await store.AnyAsync(
                store.Query<CashRegister>().Where(r => r.Id == rid), ct))
            warehouse = await referenceData.WarehouseForRegisterAsync(rid, ct);
        IReadOnlyDictionary<Guid, decimal> stock =
            await StockByProductAsync(products.Select(p => p.Id).ToList(), ct, warehouse, null);

        // Categories are loaded once and keyed by Id for per-product lookup.
        var categories = (await store.ListAsync(store.Query<Category>(), ct))
                         .ToDictionary(c => c.Id, c => c.Name);
        PriceConversion conversion = await DisplayConversionAsync(ct);

        return products.Select(p => {
            // Products missing from the stock dictionary show zero.
            return new PosProductDto(
                          p.Id,
                          p.Code,
                          p.Name,
                          conversion.ToLegal(p.Price),
                          p.Unit,
                          (SellBy)p.SaleMode,
                          stock.GetValueOrDefault(p.Id, 0m),
                          p.TrackStock,
                          p.CategoryId is null ? "" : (categories.TryGetValue(p.CategoryId.Value, out string? c) ? c : ""),
                          (ProductType)p.Kind,
                          p.ImageFile is not null,
                          ImageVersion(p),
                          p.TracksSerials,
                          p.TracksLots,
                          p.IsIngredient,
                          p.Presentations.Count == 0 ? null : p.Presentations.Select(x => new PosPresentationDto(
                              x.Id, x.Name, x.Factor, conversion.ToLegal(x.Price), x.Barcode, x.IsPurchaseDefault)).ToList(),
                          p.AsksPrice);
        }).ToList();
    }

    /// <summary>
    /// Lista de los subproductos (no eliminados) del producto
    /// <paramref name="parentId"/>, filtrados por estado y ordenados según
    /// los valores configurables value1/value2 del padre y luego por código.
    /// </summary>
    public async Task<PagedResult<ProductDto>> VariantRowsAsync(Guid parentId, ProductStatusFilter status,
        CancellationToken ct, Guid? warehouseId = null,
        IReadOnlyList<Guid>? allowed = null) {
        Product parent = await store.FirstOrDefaultAsync(store.Query<Product>().Where(p => p.Id == parentId), ct)
                         ?? throw AppException.NotFound("product.not_found", "Producto no encontrado.");

        IQueryable<Product> query = store.Query<Product>()
                                       .Where(p => p.ParentId == parentId && p.DeletedUtc == null);

        // Any other filter value applies no status condition.
        if (status == ProductStatusFilter.Active) query = query.Where(p => p.IsActive);
        else if (status == ProductStatusFilter.Inactive) query = query.Where(p => !p.IsActive);

        List<string> values1 = parent.Values1.ToList();
        List<string> values2 = parent.Values2.ToList();

        // Sorting runs in memory after loading. IndexOf gives -1 for a value missing from the
        // parent's list, and a null value is looked up as an empty string, so unlisted subproducts
        // sort before listed ones. Code breaks ties.
        List<Product> items = (await store.ListAsync(query, ct))
                              .OrderBy(p => values1.IndexOf(p.Attribute1Value ?? string.Empty))
                              .ThenBy(p => values2.IndexOf(p.Attribute2Value ?? string.Empty))
                              .ThenBy(p => p.Code)
                              .ToList();

        return new PagedResult<ProductDto>(await ToDtosAsync(items, ct, warehouseId, allowed), items.Count);
    }
}
