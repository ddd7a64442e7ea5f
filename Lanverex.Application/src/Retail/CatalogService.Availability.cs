using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>
/// Disponibilidad de un producto por <b>sucursal y bodega</b>, en una pasada. Vender es
/// asunto de las bodegas del local; el resto de la red se consulta solo con
/// <c>inventory.view</c> o <c>inventory.other-warehouses</c></summary>
public sealed partial class CatalogService
{
    /// <summary>
    /// Resuelve lo que se escanea — un «id» y, sin él, cualquier código conocido, como el
    /// POS — y devuelve el precio de cada sucursal y el stock bodega a bodega.
    /// <paramref name="registerId"/>, cuando se indica, fija la sucursal «actual»; si no, se
    /// usa la sucursal por defecto. Sin permiso de inventario no se listan las otras
    /// sucursales ni más bodega que la de venta. <paramref name="codeOrId"/> también puede
    /// ser, con la búsqueda del POS, un simple texto: se busca en el nombre de los productos
    /// activos, primero los que <b>empiezan</b> por él y después en orden alfabético
    /// </summary>
    public async Task<ProductAvailabilityDto> AvailabilityAsync(string codeOrId, Guid? registerId,
        Actor actor, CancellationToken ct = default)
    {
        Product? product = null;
        // A string that parses as a Guid is tried only as an id, never as a code; if no product
        // has that id, the name search below still runs.
        if (Guid.TryParse(codeOrId, out var id))
            product = await store.FirstOrDefaultAsync(store.Query<Product>().Where(p => p.Id == id), ct);
        else
            product = (await ResolveCodeAsync(codeOrId, ct))?.Product;

        if (product is null)
        {
            // A falta de id o código, el texto se busca en el nombre de los productos
            // activos y, si hay clave de búsqueda, también en ella.
            var text = Names.Upper(codeOrId.Trim());
            var key = await store.SearchKeyAsync(text, ct);
            // The search key broadens the name match; a product may satisfy either.
            var q = store.Query<Product>().Where(p => p.IsActive
                && (p.Name.Contains(text) || (key != null && p.NameKey.Contains(key))));

            // Primero los nombres que empiezan por el texto; después, en orden alfabético.
            product = await store.FirstOrDefaultAsync(q
                .OrderBy(p => p.Name.StartsWith(text) ? 0 : 1)
                .ThenBy(p => p.Name), ct);
        }

        if (product is null)
            throw AppException.NotFound("product.not_found", $"No se encontró «{codeOrId}».");

        var current = registerId is { } rid
            ? (await referenceData.RegisterAsync(rid, ct)).BranchId
            : (await referenceData.DefaultBranchAsync(ct)).Id;
        var all = actor.Has("inventory.view") || actor.Has("inventory.other-warehouses");
        // With permission this stays null and is unused, because the `all ||` in the warehouse
        // filter admits every active warehouse.
        Guid? ownWarehouse = all ? null : await referenceData.SalesWarehouseIdAsync(current, ct);

        // Without permission only the current branch is listed, and only while it is active;
        // otherwise the result has no branches.
        var branches = await store.ListAsync(store.Query<Branch>()
            .Where(b => b.IsActive && (all || b.Id == current))
            .OrderBy(b => b.Name), ct);

        var warehouses = await store.ListAsync(store.Query<Warehouse>()
            .Where(w => w.IsActive && (all || w.Id == ownWarehouse))
            .OrderBy(w => w.Name), ct);

        // Levels come for every warehouse; those of hidden warehouses are never matched, and a
        // warehouse with no level shows 0.
        var levels = await store.ListAsync(store.Query<StockLevel>()
            .Where(s => s.ProductId == product.Id), ct);

        var listIds = branches
            .Where(b => b.PriceListId != null).Select(b => b.PriceListId!.Value).ToList();
        var prices = await store.ListAsync(store.Query<ProductPrice>()
            .Where(p => p.ProductId == product.Id && listIds.Contains(p.PriceListId)), ct);
        // A branch with no price list, or with no price on its list, falls back to the product's
        // own price.
        var byList = prices.ToDictionary(p => p.PriceListId, p => p.Price);

        var result = new List<BranchAvailabilityDto>(branches.Count);
        foreach (var branch in branches)
        {
            var bodegas = warehouses
                .Where(w => w.BranchId == branch.Id)
                .Select(w => new WarehouseAvailabilityDto(
                    w.Id, w.Name,
                    levels.FirstOrDefault(s => s.WarehouseId == w.Id)?.Quantity ?? 0, w.IsDefault))
                .OrderByDescending(w => w.IsSales).ThenBy(w => w.Warehouse).ToList();

            // El precio que pagaría quien comprara ahí, en la moneda del comprobante.
            var raw = branch.PriceListId is { } listId && byList.TryGetValue(listId, out var price)
                ? price : product.Price;
            var conv = await referenceData.PriceConversionAsync(branch.PriceListId, ct);

            result.Add(new BranchAvailabilityDto(
                branch.Id, branch.Name, conv.ToLegal(raw),
                bodegas.Sum(w => w.Quantity), branch.Id == current, bodegas));
        }

        // The current branch comes first, then the rest by name; `all` tells the caller whether
        // the view was limited.
        return new ProductAvailabilityDto(product.Id, product.Code, product.Name, product.Unit,
            result.OrderByDescending(r => r.IsCurrent).ThenBy(r => r.Branch).ToList(), all);
    }
}
