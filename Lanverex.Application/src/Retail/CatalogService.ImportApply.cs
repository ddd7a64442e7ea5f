/*
 * Applies a validated list of import plans to the catalog in chunks, creating products or updating
 * existing ones and turning each plan's per-warehouse stock into inventory movements. Category,
 * brand and unit lookups are loaded once and grow as rows add new ones, so every chunk reuses what
 * earlier rows created. For each chunk, existing products and their stock levels are queried, rows
 * are applied in memory, movements are recorded, and changes are saved and then untracked before
 * the next chunk. A domain error on any row stops the run by throwing.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

public sealed partial class CatalogService
{
    // Aplica el plan de importación en lotes de 250: crea o actualiza productos y registra existencias.
    private async Task<(int Created, int Updated, int StockLines)> ApplyImportPlansAsync(
        IReadOnlyList<ImportPlan> plans, Actor actor, CancellationToken ct)
    {
        // Both batch ids are shared by every chunk, so all movements of one run fall under just
        // two batches, one for entries and one for corrections.
        var entryBatchId = Guid.NewGuid();
        var correctionBatchId = Guid.NewGuid();

        var categories = await store.ListAsync(store.Query<Category>()
            .Where(c => c.DeletedUtc == null)
            .Select(c => new { c.Id, c.Name }), ct);
        // When several categories share a name, the first one listed wins.
        var categoryByName = categories.GroupBy(c => c.Name).ToDictionary(g => g.Key, g => g.First().Id);

        var brands = await store.ListAsync(store.Query<Brand>()
            .Select(b => new { b.Id, b.Name }), ct);
        var brandByName = brands.GroupBy(b => b.Name).ToDictionary(g => g.Key, g => g.First().Id);

        var units = await store.ListAsync(store.Query<UnitOfMeasure>()
            .Select(u => u.Code), ct);
        // Holds unit codes already present, so each missing unit is added only once per run.
        var knownUnits = units.ToHashSet();

        var created = 0;
        var updated = 0;
        var stockLines = 0;

        foreach (var chunk in plans.Chunk(250))
        {
            // Only plans flagged as existing are looked up, so any other plan is always created as
            // a new product.
            var codes = chunk.Where(p => p.Exists).Select(p => p.Code).ToList();
            var productsByCode = (await store.ListAsync(store.Query<Product>()
                .Where(p => p.DeletedUtc == null && codes.Contains(p.Code)), ct))
                .ToDictionary(p => p.Code, CodeComparer);
            var productIds = productsByCode.Values.Select(p => p.Id).ToList();
            // Current stock for those products, used below to turn a target quantity into a
            // difference.
            var existingStock = await store.ListAsync(store.Query<StockLevel>()
                .Where(l => productIds.Contains(l.ProductId)), ct);

            var entries = new List<(Product Product, Guid WarehouseId, decimal Qty)>();
            var corrections = new List<(Product Product, Guid WarehouseId, decimal Qty)>();

            foreach (var plan in chunk)
            {
                try
                {
                    Guid? categoryId = null;
                    if (!string.IsNullOrWhiteSpace(plan.Category))
                    {
                        // Names are matched in upper case against stored names; a miss creates the
                        // category and caches its id for later rows and chunks.
                        var key = Names.Upper(plan.Category);
                        if (!categoryByName.TryGetValue(key, out var cid))
                        {
                            var cat = new Category(plan.Category, 0);
                            store.Add(cat);
                            categoryByName[cat.Name] = cid = cat.Id;
                        }
                        categoryId = cid;
                    }

                    // HashSet.Add returns true only for an unseen code, which is when the unit is
                    // created.
                    if (knownUnits.Add(plan.Unit))
                        store.Add(new UnitOfMeasure(plan.Unit, plan.Unit, plan.Mode != SaleMode.Unit, 100));

                    Guid? brand = null;
                    if (!string.IsNullOrWhiteSpace(plan.Brand))
                    {
                        var key = Names.Upper(plan.Brand);
                        if (!brandByName.TryGetValue(key, out var bid))
                        {
                            // Brands are created with the upper-cased name, the same key used for
                            // lookup.
                            var b = new Brand(key);
                            store.Add(b);
                            brandByName[key] = bid = b.Id;
                        }
                        brand = bid;
                    }

                    var existingProduct = productsByCode.GetValueOrDefault(plan.Code);
                    if (existingProduct is null)
                    {
                        var row = new Product(plan.Code, plan.Name, categoryId, plan.Unit, plan.Mode, plan.TaxId,
                            plan.Price, plan.Cost.GetValueOrDefault(), plan.TrackStock ?? true);
                        row.SetBarcodes(plan.Barcodes);
                        row.SetBrand(brand);
                        store.Add(row);
                        // New products get stock only when stock is tracked, and only for
                        // quantities above zero.
                        foreach (var (warehouseId, qty) in plan.Stock.Where(s => row.TrackStock && s.Value > 0))
                            entries.Add((row, warehouseId, qty));
                        created++;
                    }
                    else
                    {
                        var row = existingProduct;
                        // Missing category, unit or tracking flag keep the product's current
                        // values; active and quick-access flags are always kept.
                        row.Update(plan.Code, plan.Name, categoryId ?? row.CategoryId,
                            plan.UnitGiven ? plan.Unit : row.Unit, plan.Mode, plan.TaxId, plan.Price,
                            plan.TrackStock ?? row.TrackStock, row.IsActive, row.IsQuickAccess);
                        if (brand.HasValue)
                            row.SetBrand(brand);
                        if (plan.Barcodes.Count > 0)
                            row.SetBarcodes(plan.Barcodes);
                        if (row.TrackStock)
                        {
                            foreach (var (warehouseId, qty) in plan.Stock)
                            {
                                var current = existingStock
                                    .FirstOrDefault(l => l.ProductId == row.Id && l.WarehouseId == warehouseId)
                                    ?.Quantity ?? 0m;
                                // The plan quantity is a target, not an addition: target 10 with 4
                                // on hand records an entry of 6, while target 3 with 4 on hand
                                // records a correction of -1.
                                var difference = qty - current;
                                if (difference > 0)
                                    entries.Add((row, warehouseId, difference));
                                else if (difference < 0)
                                    corrections.Add((row, warehouseId, difference));
                            }
                        }
                        updated++;
                    }
                }
                catch (DomainException ex)
                {
                    // Rethrown as a validation error carrying the plan's row number.
                    throw new AppException(AppErrorKind.Validation, "import.row", $"Fila {plan.Row}: {ex.Message} No se importó nada.");
                }
            }

            await inventory.RecordEntriesAsync(entries, MovementType.Initial, "IMPORTACION", entryBatchId,
                "Inventario inicial", actor.UserId, ct);

            // Each correction is recorded separately, valued at the product's cost.
            foreach (var (product, warehouseId, qty) in corrections)
                await inventory.RecordAsync(product, warehouseId, qty >= 0 ? MovementType.AdjustmentIn : MovementType.AdjustmentOut, qty, product.Cost, "IMPORTACION",
                    correctionBatchId, "Importación: existencia corregida", actor.UserId, ct);

            stockLines += entries.Count + corrections.Count;
            // Saved once per chunk, after all of its rows and movements.
            await unitOfWork.SaveChangesAsync(ct);
            // Clearing tracked entities keeps memory bounded, so the next chunk works from fresh
            // queries.
            unitOfWork.ForgetTracked();
        }

        // StockLines counts both entries and corrections across all chunks.
        return (created, updated, stockLines);
    }
}
