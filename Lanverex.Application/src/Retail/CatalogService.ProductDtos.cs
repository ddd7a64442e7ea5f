/*
 * Turns a list of products into ProductDto records, loading related data in batched queries before
 * building each one. Stock comes from StockByProductAsync using the same warehouse and allowed
 * filters. For variant templates, that stock is then replaced by the summed stock of their child
 * variants. Categories, brands, tax rates and kit component names are loaded into dictionaries so
 * the final projection only does lookups. The output keeps the order of the input list.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;

namespace Lanverex.Application.Retail;

public sealed partial class CatalogService
{
    public async Task<List<ProductDto>> ToDtosAsync(IReadOnlyList<Product> products, CancellationToken ct, Guid? warehouseId = null, IReadOnlyList<Guid>? allowed = null)
    {
        var stock = await StockByProductAsync(products.Select(p => p.Id).ToList(), ct, warehouseId, allowed);
        var templateIds = products.Where(p => p.Kind == ProductKind.VariantTemplate).Select(p => p.Id).ToList();
        var variantCount = new Dictionary<Guid, int>();
        var stockValue = new Dictionary<Guid, decimal>();
        if (templateIds.Count > 0)
        {
            // Loads the children of every template in one query. Deleted and inactive variants are
            // kept here, so they still add to stock and stock value; only the variant count leaves
            // them out.
            var variants = await store.ListAsync(store.Query<Product>()
                .Where(v => v.ParentId != null && templateIds.Contains(v.ParentId!.Value))
                .Select(v => new { v.Id, Parent = v.ParentId!.Value, v.Cost, v.IsActive, Deleted = v.DeletedUtc != null }), ct);
            var variantStock = await StockByProductAsync(variants.Select(v => v.Id).ToList(), ct, warehouseId, allowed);
            foreach (var grp in variants.GroupBy(v => v.Parent))
            {
                // Overwrites the stock StockByProductAsync returned for the template itself, and a
                // variant absent from variantStock adds 0. Example: variants with stock 3 and 2 at
                // costs 10 and 4 give stock 5 and value 3*10 + 2*4 = 38.
                stock[grp.Key] = grp.Sum(v => variantStock.TryGetValue(v.Id, out var s) ? s : 0m);
                stockValue[grp.Key] = grp.Sum(v => variantStock.TryGetValue(v.Id, out var s) ? s * v.Cost : 0m);
                variantCount[grp.Key] = grp.Count(v => v.IsActive && !v.Deleted);
            }
        }
        // Categories, brands and tax rates are loaded in full, not only those the given products
        // reference.
        var categories = (await store.ListAsync(store.Query<Category>(), ct)).ToDictionary(c => c.Id, c => c.Name);
        var brands = (await store.ListAsync(store.Query<Brand>(), ct)).ToDictionary(b => b.Id, b => b.Name);
        var taxes = (await store.ListAsync(store.Query<TaxRate>(), ct)).ToDictionary(t => t.Id);
        var componentIds = products.SelectMany(p => p.Components.Select(k => k.ComponentId)).Distinct().ToList();
        var names = (await store.ListAsync(store.Query<Product>().Where(p => componentIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Code, p.Name }), ct)).ToDictionary(x => x.Id, x => (x.Code, x.Name));
        return products.Select(p =>
        {
            var st = stock.TryGetValue(p.Id, out var sv) ? sv : 0m;
            var productVariantCount = variantCount.TryGetValue(p.Id, out var c) ? c : 0;
            // A template with no variants gets value 0 rather than its own stock times cost, while
            // other products use their own stock times their own cost.
            var productStockValue = stockValue.TryGetValue(p.Id, out var v) ? v : (p.Kind == ProductKind.VariantTemplate ? 0m : st * p.Cost);
            // A missing tax rate leaves tax null, so the DTO gets an empty tax name and 0 percent.
            var tax = taxes.GetValueOrDefault(p.TaxRateId);
            return new ProductDto(
                p.Id, p.Code, p.Name,
                p.CategoryId, categories.TryGetValue(p.CategoryId ?? default, out var cat) ? cat : null,
                p.Unit, (SellBy)p.SaleMode,
                p.TaxRateId, tax?.Name ?? "", tax?.Percent ?? 0m,
                p.Price, p.Cost, p.TrackStock, p.IsActive, p.IsQuickAccess,
                p.Barcodes.Select(b => b.Code).ToList(), st,
                (ProductType)p.Kind, p.ParentId, VariantLabel(p), p.Plu, p.ImageFile is not null,
                p.MinStock, p.MaxStock, p.TracksLots, p.TracksSerials, p.WarrantyMonths,
                p.Presentations.Select(x => new PresentationDto(x.Id, x.Name, x.Factor, x.Price, x.Barcode ?? "", x.IsPurchaseDefault)).ToList(),
                p.Kind == ProductKind.Kit
                    ? p.Components.Select(k => new KitComponentDto(k.ComponentId, names.TryGetValue(k.ComponentId, out var n) ? n.Code : "", names.TryGetValue(k.ComponentId, out n) ? n.Name : "", k.Quantity)).ToList()
                    : null,
                ImageVersion(p), p.BrandId, brands.TryGetValue(p.BrandId ?? default, out var brandName) ? brandName : null,
                p.HasLiquorTax || p.HasSugaryDrinkTax || p.HasUltraProcessedTax ? AdditionalTaxesOf(p) : null,
                p.IsIngredient, p.RecipeYield, null, p.ProducedInBatches, p.ScaleKey, p.AsksPrice,
                productVariantCount, productStockValue);
        }).ToList();
    }
}
