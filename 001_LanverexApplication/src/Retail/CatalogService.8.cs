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
        // A null warehouse list means no filter applies, so the unfiltered product is returned
        // unchanged.
        if (warehouses is null) return result;

        var stocks = await StockByProductAsync(new List<Guid> { id }, ct, warehouses: warehouses);
        if (result.Kind == ProductType.Service)
        {
            var childIds = await _dso.ListAsync(_dso.Query<Product>()
                .Where(v => v.ParentId == id)
                .Select(v => v.Id), ct);

            var recipeSum = result with { };
            var childStocks = await StockByProductAsync(childIds, ct, warehouses: warehouses);
            // For services, stock is the total of the child products in the visible warehouses;
            // with no children it is zero.
            recipeSum.Stock = childStocks.Values.Sum();
            return recipeSum;
        }

        // A product with no stock in the visible warehouses gets zero.
        return result with { Stock = stocks.GetValueOrDefault(id) };
    }

    public async Task<ProductDto> GetProductAsync(Guid id, CancellationToken ct)
    {
        var product = await _dso.FirstOrDefaultAsync(_dso.Query<Product>().Where(x => x.Id == id), ct)
            ?? throw AppException.NotFound("product.not_found", "Producto no encontrado.");

        // Takes the oldest lot with remaining stock, using Id to break ties on equal receipt
        // times; with no open lot, FifoCost is null.
        var layer = (await _dso.ListAsync(_dso.Query<CostLayer>()
            .Where(l => l.ProductId == id && l.Remaining > 0)
            .OrderBy(l => l.ReceivedUtc).ThenBy(l => l.Id).Take(1), ct)).FirstOrDefault();

        var dto = (await ToDtosAsync([product], ct))[0];
        return dto with { FifoCost = layer?.UnitCost };
    }
}
