/*
 * Builds a deferred stock query over active, stock-tracked products, optionally narrowed by a
 * search text and one warehouse. Quantities are summed only over stock levels the actor's site
 * filter allows. It also maps user ids to display names.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class InventoryService
{
    public async Task<IQueryable<StockRow>> SearchAsync(string? search, Guid? warehouseId, Actor actor, CancellationToken ct)
    {
        // A requested warehouse is checked for the actor before anything else is built.
        if (warehouseId is { } w) await sedeFiltro.RequireWarehouseAsync(actor, w, ct);
        var sf = await sedeFiltro.ForAsync(actor, ct);

        var q = db.ReadOnly<Product>().Where(p => p.TrackStock && p.IsActive);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // When SearchKeyAsync gives null, the raw text is matched against Name and Code
            // instead.
            var key = await db.SearchKeyAsync(search, ct);
            // With a key, a product matches on the key columns.
            q = key is not null
              ? q.Where(p => p.NameKey.Contains(key) || p.CodeKey.Contains(key))
              : q.Where(p => p.Name.Contains(search) || p.Code.Contains(search));
        }

        // Perímetro por sede: suma solo de los almacenes permitidos.
        var levels = sf.Of(db.ReadOnly<StockLevel>());
        if (warehouseId is { } wid) levels = levels.Where(s => s.WarehouseId == wid);

        // Quantity sums the filtered levels per product; the nullable cast turns a product with no
        // levels into 0, not a null sum.
        return q.Select(p => new StockRow
        {
            Id = p.Id, Code = p.Code, Name = p.Name, Unit = p.Unit, CategoryId = p.CategoryId,
            Cost = p.Cost,
            Quantity = levels.Where(s => s.ProductId == p.Id).Sum(s => (decimal?)s.Quantity) ?? 0
        });
    }

    /// <summary>Nombre de usuario por id.</summary>
    public async Task<Dictionary<Guid, string>> UserNamesAsync(CancellationToken ct)
    {
        var u = await db.ListAsync(db.Query<Lanverex.Domain.Users.User>().Select(x => new { x.Id, x.DisplayName }), ct);
        return u.ToDictionary(x => x.Id, x => x.DisplayName);
    }
}
