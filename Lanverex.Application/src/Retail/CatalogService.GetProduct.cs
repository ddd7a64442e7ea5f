/*
 * Loads one product as a DTO whose FIFO cost comes from its oldest cost layer that still has
 * stock. The actor overload calls the id-only overload first and then replaces Stock with a total
 * limited to the warehouses the actor may see.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Countries;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

public sealed partial class CatalogService
{
    /// <summary>Obtiene el producto respetando los stocks filtrados por sede.</summary>
    public async Task<ProductDto> GetProductAsync(Guid id, Actor actor, CancellationToken ct)
    {
        var sedeFilter = await _access.ForAsync(actor, ct);
        var warehouses = sedeFilter.Warehouses;

        var result = await GetProductAsync(id, ct);
        // A null warehouse list means the actor has no restriction, so the unfiltered DTO is
        // returned as is.
        if (warehouses is null) return result;

        var stocks = await StockByProductAsync(new List<Guid> { id }, ct, allowed: warehouses);
        if (result.Kind == ProductType.VariantTemplate)
        {
            // A template's variants are the products whose ParentId is this id.
            var childIds = await store.ListAsync(store.Query<Product>()
                .Where(v => v.ParentId == id)
                .Select(v => v.Id), ct);

            var childStocks = await StockByProductAsync(childIds, ct, allowed: warehouses);
            // For a variant template, stock is the total of its variants in the visible warehouses;
            // with no variants it is zero.
            return result with { Stock = childStocks.Values.Sum() };
        }

        // A product missing from the stock map gets zero.
        return result with { Stock = stocks.GetValueOrDefault(id) };
    }

    public async Task<ProductDto> GetProductAsync(Guid id, CancellationToken ct)
    {
        var product = await store.FirstOrDefaultAsync(store.Query<Product>().Where(x => x.Id == id), ct)
            ?? throw AppException.NotFound("product.not_found", "Producto no encontrado.");

        // Takes the oldest layer with stock left, using Id to break ties in receive time so the
        // choice is stable. FifoCost stays null when no layer has anything remaining.
        var layer = (await store.ListAsync(store.Query<CostLayer>()
            .Where(l => l.ProductId == id && l.Remaining > 0)
            .OrderBy(l => l.ReceivedUtc).ThenBy(l => l.Id).Take(1), ct)).FirstOrDefault();

        var dto = (await ToDtosAsync([product], ct))[0];
        return dto with { FifoCost = layer?.UnitCost };
    }
}
