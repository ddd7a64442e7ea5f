/*
 * Returns one page of active, non-ingredient products together with their kitchen station
 * assignments, filtered by search text, category, station or a missing station. Each row takes its
 * effective station from the product's own setting, or else from its category's. Only product ids
 * are paged in the database. Full products, their kitchen settings, category names and category
 * stations are then loaded in batches and mapped into the result. The page also carries the
 * filtered count, the overall count and the count of products with no station at all.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Restaurant;

namespace Lanverex.Application.Restaurant;

public sealed partial class RestaurantAdminService(IDataStore db, IUnitOfWork uow, IClock clock,
    ReferenceData reference, IRestaurantEvents events, IServerAddresses addresses, IKitchenPrinter? printer = null)
{
    public async Task<ProductKitchenPageDto> ProductsKitchenAsync(ProductKitchenQuery query, CancellationToken ct)
    {
        var infos = db.ReadOnly<ProductKitchenInfo>();
        // Only categories with a station count, so a category without one yields a null
        // FromCategory rather than a row.
        var categoryStations = db.ReadOnly<CategoryKitchenInfo>().Where(c => c.StationId != null);
        var products = db.ReadOnly<Product>().Where(p => p.IsActive && !p.IsIngredient);
        var all = products
            .Select(p => new KitchenRow
            {
                Id = p.Id,
                Name = p.Name,
                Code = p.Code,
                CategoryId = p.CategoryId,
                Own = infos.Where(k => k.ProductId == p.Id).Select(k => k.StationId).FirstOrDefault(),
                FromCategory = categoryStations.Where(c => c.CategoryId == p.CategoryId).Select(c => c.StationId).FirstOrDefault()
            });
        var pool = all;
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var term = query.Search.Trim().ToUpperInvariant();
            var matching = db.ReadOnly<Category>()
                .Where(c => c.Name.Contains(term))
                .Select(c => (Guid?)c.Id);
            // A search term also matches every product whose category name contains it.
            pool = pool.Where(r => r.Name.Contains(term) || r.Code.Contains(term) || matching.Contains(r.CategoryId));
        }
        if (query.CategoryId is { } category) pool = pool.Where(r => r.CategoryId == category);
        // The product's own station overrides the category's: with Own null and FromCategory S,
        // the row matches station S.
        if (query.StationId is { } station) pool = pool.Where(r => (r.Own ?? r.FromCategory) == station);
        if (query.OnlyWithoutKitchen) pool = pool.Where(r => r.Own == null && r.FromCategory == null);

        var searched = !string.IsNullOrWhiteSpace(query.Search) || query.CategoryId != null || query.StationId != null || query.OnlyWithoutKitchen;
        var total = await db.CountAsync(all, ct);
        // With no filter, the pool equals all rows, so the total is reused instead of running a
        // second count.
        var matched = searched ? await db.CountAsync(pool, ct) : total;

        // Sorting by Id after Name keeps page borders stable for equal names; Skip -5 becomes 0,
        // Take 0 becomes 1 and Take 500 becomes 200.
        var ids = await db.ListAsync(pool
            .OrderBy(r => r.Name)
            .ThenBy(r => r.Id)
            .Skip(Math.Max(query.Skip, 0))
            .Take(Math.Clamp(query.Take, 1, 200))
            .Select(r => r.Id), ct);

        var batch = new { ids, products = (await db.ListAsync(db.ReadOnly<Product>().Where(p => ids.Contains(p.Id)), ct)).ToDictionary(p => p.Id), kitchen = (await db.ListAsync(db.ReadOnly<ProductKitchenInfo>().Where(k => ids.Contains(k.ProductId)), ct)).ToDictionary(k => k.ProductId), categories = (await db.ListAsync(db.Query<Category>(), ct)).ToDictionary(c => c.Id, c => c.Name), byCategory = await CategoryStationsAsync(db, ct) };
        // Ids whose product is not found in the second load are dropped, and the paged order is
        // kept.
        var items = batch.ids.Where(batch.products.ContainsKey).Select(id => Map(batch.products[id], batch.byCategory, batch.kitchen, batch.categories)).ToList();
        // The last count runs over all rows and ignores the filters.
        return new ProductKitchenPageDto(items, matched, total, await db.CountAsync(all.Where(r => r.Own == null && r.FromCategory == null), ct));
    }
}
