using Lanverex.Contracts;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

public sealed partial class InventoryService
{
    /// <summary>Disponibilidad de un producto bodega a bodega: cada bodega activa con su
    /// sucursal; sin existencia aparece igual, en 0.</summary>
    public async Task<IReadOnlyList<StockByWarehouseDto>> GetStockByWarehouseAsync(
        Actor actor, Guid productId, CancellationToken ct = default)
    {
        // Solo los sitios donde este usuario tiene permiso de ver inventario
        var site = await StockSitesAsync(actor, ct);

        // Warehouses whose branch is inactive are dropped below.
        var branches = (await data.ListAsync(data.Query<Branch>().Where(b => b.IsActive), ct))
            .ToDictionary(b => b.Id, b => b.Name);
        var warehouses = (await data.ListAsync(site.Of(data.Query<Warehouse>())
                .Where(w => w.IsActive), ct))
            .Where(w => branches.ContainsKey(w.BranchId))
            .ToList();
        // A warehouse with no level row shows 0 through GetValueOrDefault.
        var levels = (await data.ListAsync(data.Query<StockLevel>()
            .Where(s => s.ProductId == productId), ct))
            .ToDictionary(s => s.WarehouseId, s => s.Quantity);

        // Sorted by branch name, with each branch's default warehouse listed first.
        return warehouses.OrderBy(w => branches.GetValueOrDefault(w.BranchId))
            .ThenByDescending(w => w.IsDefault)
            .Select(w => new StockByWarehouseDto(w.Id, w.Name, w.BranchId,
                branches.GetValueOrDefault(w.BranchId, ""), levels.GetValueOrDefault(w.Id)))
            .ToList();
    }
}
