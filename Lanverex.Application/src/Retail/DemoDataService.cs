/*
 * Loads and removes sample data: products coded with the "EJ-" prefix, categories named with the "
 * (EJEMPLO)" suffix and, when the restaurant module is on, a sample dining zone with tables.
 * LoadAsync creates or reuses categories, then products, then the zone, and commits once through
 * the unit of work. RemoveAsync deletes sample rows that were never used and deactivates those
 * that appear in sale lines or dining orders. Both end with StatusAsync, which recounts after the
 * save, and each public method first requires the settings.manage permission.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Modules;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>Carga (y quita) un juego de datos de EJEMPLO para probar la app.</summary>
public sealed class DemoDataService(IDataStore data, IUnitOfWork uow, IClock clock, IAuditLog audit, IModuleGate modules)
{
    /// <summary>
    /// Sample products are recognised only by this code prefix, and every query in this class
    /// filters on it.
    /// </summary>
    public const string CodePrefix = "EJ-";
    /// <summary>
    /// Appended to upper-cased category names on load, and RemoveAsync only touches categories
    /// whose names end with it.
    /// </summary>
    public const string Label = " (EJEMPLO)";

    /// <summary>Catálogo base (tienda).</summary>
    private static readonly Item[] Retail =
    [
        new("EJ-001", "Arroz 500 g", "Abarrotes", "EXCLUIDO", 2900m, 2100m),
        new("EJ-002", "Aceite 1 L", "Abarrotes", "IVA19", 12500m, 9800m),
        new("EJ-003", "Azúcar 1 kg", "Abarrotes", "IVA5", 4800m, 3600m),
        new("EJ-004", "Café molido 250 g", "Abarrotes", "IVA5", 11900m, 8700m),
        new("EJ-005", "Leche entera 1 L", "Lácteos", "EXCLUIDO", 4200m, 3300m),
        new("EJ-006", "Queso campesino 500 g", "Lácteos", "EXCLUIDO", 13500m, 10200m),
        new("EJ-007", "Gaseosa 1.5 L", "Bebidas", "IVA19", 6000m, 4300m),
        new("EJ-008", "Agua sin gas 600 ml", "Bebidas", "IVA19", 2200m, 1300m),
        new("EJ-009", "Jugo de naranja 1 L", "Bebidas", "IVA19", 7500m, 5400m),
        new("EJ-010", "Papas fritas 110 g", "Pasabocas", "IVA19", 4500m, 3000m),
        new("EJ-011", "Galletas de chocolate", "Pasabocas", "IVA19", 3800m, 2600m),
        new("EJ-012", "Jabón de loza 500 g", "Aseo", "IVA19", 5900m, 4100m),
    ];

    /// <summary>Carta demo, sólo con el módulo Restaurante activo.</summary>
    private static readonly Item[] Restaurant =
    [
        new("EJ-101", "Bandeja paisa", "Platos fuertes", "INC8", 32000m, 14000m, true),
        new("EJ-102", "Churrasco", "Platos fuertes", "INC8", 38000m, 18500m, true),
        new("EJ-103", "Ajiaco santafereño", "Platos fuertes", "INC8", 26000m, 10500m, true),
        new("EJ-104", "Hamburguesa de la casa", "Comidas rápidas", "INC8", 24000m, 9800m, true),
        new("EJ-105", "Empanadas (3)", "Entradas", "INC8", 9000m, 3200m, true),
        new("EJ-106", "Patacones con hogao", "Entradas", "INC8", 12000m, 4100m, true),
        new("EJ-107", "Limonada de coco", "Bebidas de la casa", "INC8", 9500m, 3000m, true),
        new("EJ-108", "Cerveza nacional", "Bebidas de la casa", "INC8", 7000m, 3600m, true),
        new("EJ-109", "Postre del día", "Postres", "INC8", 8500m, 2900m, true),
    ];

    /// <summary>
    /// Tax is a tax-rate code that is resolved to an id in LoadAsync, and Cost reaches only newly
    /// created products.
    /// </summary>
    private sealed record Item(string Code, string Name, string Category, string Tax, decimal Price, decimal Cost,
        bool Restaurant = false);

    public async Task<DemoDataDto> StatusAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        // Counts only active products, so sample products that RemoveAsync deactivated report the
        // data as not loaded.
        int products = await data.CountAsync(data.Query<Product>().Where(p => p.Code.StartsWith(CodePrefix) && p.IsActive), ct);
        var zone = await DemoZoneAsync(ct);
        // Reports zero tables when the sample zone does not exist.
        int tables = zone is null ? 0 : await data.CountAsync(data.Query<DiningTable>().Where(t => t.ZoneId == zone.Id), ct);
        return new DemoDataDto(products > 0, products, tables, modules.IsEnabled(ModuleKind.Restaurant));
    }

    public async Task<DemoDataDto> LoadAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        // Only active sample products block a reload; inactive leftovers are reactivated further
        // down.
        if (await data.AnyAsync(data.Query<Product>().Where(p => p.Code.StartsWith(CodePrefix) && p.IsActive), ct))
            throw AppException.Conflict("demo.loaded", "Los datos de ejemplo ya están cargados.");

        // Maps tax codes to ids ignoring case, and ToDictionary throws if two rates share a code
        // in that comparison.
        var taxes = (await data.ListAsync(data.Query<TaxRate>(), ct)).ToDictionary(t => t.Code, t => t.Id, StringComparer.OrdinalIgnoreCase);
        bool restaurant = modules.IsEnabled(ModuleKind.Restaurant);
        // With the restaurant module on, this gives 21 items (12 retail plus 9 restaurant),
        // otherwise 12.
        Item[] items = restaurant ? [.. Retail, .. Restaurant] : Retail;
        var categories = new Dictionary<string, Guid>();
        // New categories take sort orders from 100 upward in first-seen order, so with none
        // existing Abarrotes gets 100, Aseo 104 and Platos fuertes 105; reused categories do not
        // advance the counter.
        int order = 100;
        foreach (string name in items.Select(i => i.Category).Distinct())
        {
            // For example, "Lácteos" becomes "LÁCTEOS (EJEMPLO)".
            string full = name.ToUpperInvariant() + Label;
            var c = await data.FirstOrDefaultAsync(data.Query<Category>().Where(c => c.Name == full && c.DeletedUtc == null), ct);
            // Reuses a non-deleted category with the same name, passing true where RemoveAsync
            // passes false to deactivate.
            if (c is null) data.Add(c = new Category(full, order++));
            else c.Update(c.Name, c.SortOrder, true);
            // Keyed by the item's original category name so that products can look up the id.
            categories[name] = c.Id;
        }

        // Includes inactive sample products, so a reload after deactivation updates them instead
        // of adding a duplicate code.
        var existing = (await data.ListAsync(data.Query<Product>().Where(p => p.Code.StartsWith(CodePrefix)), ct))
            .ToDictionary(p => p.Code);
        foreach (var item in items)
        {
            // An unknown tax code falls back to the first listed rate, and First throws when no
            // tax rates exist.
            var tax = taxes.GetValueOrDefault(item.Tax, taxes.Values.First());
            // Existing products keep their stored cost, because Update takes no cost argument.
            if (existing.TryGetValue(item.Code, out var p))
                p.Update(item.Code, item.Name, categories[item.Category], "UND", SaleMode.Unit, tax, item.Price, true, true, true);
            else
            {
                var created = new Product(item.Code, item.Name, categories[item.Category], "UND", SaleMode.Unit, tax, item.Price, item.Cost, true);
                // Runs new products through the same Update call, so new and reused products end
                // with identical settings.
                created.Update(item.Code, item.Name, categories[item.Category], "UND", SaleMode.Unit, tax, item.Price, true, true, true);
                data.Add(created);
            }
        }

        // Salón básico con mesas, si el módulo Restaurante está activo.
        if (restaurant && await DemoZoneAsync(ct) is null)
        {
            // The name must match the one DemoZoneAsync searches for, or a later load would create
            // a second zone.
            var zone = new DiningZone("SALÓN (EJEMPLO)", 100);
            data.Add(zone);
            // Every fourth table seats 6 and is rectangular. For example, i=3 sits at (10+3*22,
            // 15) = (76, 15) and i=4 wraps to (10, 55).
            for (int i = 0; i < 8; i++)
                data.Add(new DiningTable(zone.Id, $"MESA {i + 1}", i % 4 == 3 ? 6 : 4, i % 4 == 3 ? TableShape.Rectangle : TableShape.Square,
                    10 + i % 4 * 22, 15 + i / 4 * 40));
            // The bar sits below both rows of tables, at y=85.
            data.Add(new DiningTable(zone.Id, "BARRA", 6, TableShape.Round, 10, 85));
        }

        audit.Add(new AuditEntry(clock.UtcNow, "demo.loaded", actor.UserId, null, actor.Terminal, $"{items.Length} productos"));
        // All additions, updates and the audit entry are committed in this single save.
        await uow.SaveChangesAsync(ct);
        return await StatusAsync(actor, ct);
    }

    /// <summary>Quita sólo lo de ejemplo que nunca se usó (productos vendidos/pedidos se desactivan).</summary>
    public async Task<DemoDataDto> RemoveAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var products = await data.ListAsync(data.Query<Product>().Where(p => p.Code.StartsWith(CodePrefix)), ct);
        var ids = products.Select(p => p.Id).ToList();
        // Gets the ids of sample products referenced by any sale line, each id once.
        var sold = (await data.ListAsync(data.Query<SaleLine>().Where(l => ids.Contains(l.ProductId)).Select(l => l.ProductId).Distinct(), ct)).ToHashSet();
        var ordered = (await data.ListAsync(data.Query<DiningOrderItem>().Where(i => ids.Contains(i.ProductId)).Select(i => i.ProductId).Distinct(), ct)).ToHashSet();
        foreach (var p in products)
        {
            // Used products stay with their last two flags set to false, keeping their stock
            // setting; unused ones are deleted.
            if (sold.Contains(p.Id) || ordered.Contains(p.Id)) p.Update(p.Code, p.Name, p.CategoryId, p.Unit, p.SaleMode, p.TaxRateId, p.Price, p.TrackStock, false, false);
            else data.Remove(p);
        }
        // Categorías demo: se desactivan si tienen productos usados, si no se quitan.
        var categoryIds = products.Where(p => p.CategoryId != null).Select(p => p.CategoryId!.Value).Distinct().ToList();
        // Uses the product list read before the removals, so it also covers categories of products
        // being deleted in this same save.
        foreach (var c in await data.ListAsync(data.Query<Category>().Where(c => categoryIds.Contains(c.Id) && c.Name.EndsWith(Label)), ct))
        {
            // A category is kept but deactivated if any of its sample products was sold or
            // ordered.
            if (products.Any(p => p.CategoryId == c.Id && (sold.Contains(p.Id) || ordered.Contains(p.Id))))
                c.Update(c.Name, c.SortOrder, false);
            else data.Remove(c);
        }
        if (await DemoZoneAsync(ct) is { } zone)
        {
            var tables = await data.ListAsync(data.Query<DiningTable>().Where(t => t.ZoneId == zone.Id), ct);
            var tableIds = tables.Select(t => t.Id.ToString()).ToList();
            // Loads the TableIds of every order that has them and checks in memory whether any
            // contains the id text of a sample table.
            var usedInOrders = await data.ListAsync(data.Query<DiningOrder>().Where(o => o.TableIds != null).Select(o => o.TableIds!), ct);
            // If any table was used, the zone is deactivated and all of its tables are kept.
            if (usedInOrders.Any(list => tableIds.Any(list.Contains))) zone.Update(zone.Name, zone.SortOrder, false);
            else
            {
                foreach (var t in tables) data.Remove(t);
                data.Remove(zone);
            }
        }
        // The count covers both deleted and deactivated products.
        audit.Add(new AuditEntry(clock.UtcNow, "demo.removed", actor.UserId, null, actor.Terminal, $"{products.Count} productos"));
        await uow.SaveChangesAsync(ct);
        return await StatusAsync(actor, ct);
    }

    /// <summary>
    /// The sample zone is identified only by this exact name.
    /// </summary>
    private Task<DiningZone?> DemoZoneAsync(CancellationToken ct) => data.FirstOrDefaultAsync(data.Query<DiningZone>().Where(z => z.Name == "SALÓN (EJEMPLO)"), ct);
}
