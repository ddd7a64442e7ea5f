/*
 * Opens a physical stock count for one warehouse and lists the stock movements that come after a
 * count was opened. OpenCountAsync checks the permission, that the warehouse is active, that the
 * actor owns it, and that no count is already open there. It then picks active, stock-tracked,
 * non-serialized products by the given ids, else by category, else all of them. The count is
 * started inside a unit of work and returned through GetCountAsync.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

public sealed partial class InventoryOpsService
{
    /// <summary>
    /// Movimientos del producto entre el arqueo <paramref name="count"/> y la fecha
    /// <paramref name="until"/> del ajuste (ventana del arqueo cerrado).
    /// </summary>
    private async Task<List<(Guid ProductId, DateTime OccurredUtc, decimal Quantity)>> PostCountMovementsAsync(
        PhysicalCount count, List<Guid> productIds, DateTime until, CancellationToken ct)
    {
        // The window excludes movements at exactly OpenedUtc and includes those at `until`. Rows
        // come back as an anonymous projection and are turned into tuples in memory.
        return (await _data.ListAsync(_data.Query<StockMovement>()
            .Where(m => m.WarehouseId == count.WarehouseId
                && productIds.Contains(m.ProductId)
                && m.OccurredUtc > count.OpenedUtc && m.OccurredUtc <= until)
            .Select(m => new { m.ProductId, m.OccurredUtc, m.Quantity }), ct))
            .Select(m => (m.ProductId, m.OccurredUtc, m.Quantity))
            .ToList();
    }
    public async Task<CountDto> OpenCountAsync(Actor actor, OpenCountRequest r, CancellationToken ct = default)
    {
        actor.Require("inventory.counts");
        var warehouse = await _data.FirstOrDefaultAsync(_data.Query<Warehouse>()
            .Where(w => w.Id == r.WarehouseId && w.IsActive), ct)
            ?? throw AppException.NotFound("warehouse.not_found", "Bodega no encontrada.");
        await _ownerships.RequireWarehouseAsync(actor, r.WarehouseId, ct);
        // This check can still race with another request; a second open that gets past it is
        // caught as a unique violation further down.
        if (await _data.AnyAsync(_data.Query<PhysicalCount>()
            .Where(c => c.WarehouseId == r.WarehouseId && c.Status == PhysicalCountStatus.Open), ct))
            throw CountAlreadyOpen();

        var productQuery = _data.Query<Product>()
            .Where(p => p.TrackStock && p.IsActive && !p.TracksSerials);
        string scope;
        // An explicit id list takes priority over CategoryId when both are sent. An empty list is
        // treated the same as no list.
        if (r.ProductIds is not null && r.ProductIds.Count > 0)
        {
            productQuery = productQuery.Where(p => r.ProductIds.Contains(p.Id));
            scope = $"{r.ProductIds.Count} producto(s) seleccionados";
        }
        else if (r.CategoryId is { } cat)
        {
            productQuery = productQuery.Where(p => p.CategoryId == cat);
            var catName = await _data.FirstOrDefaultAsync(_data.Query<Category>()
                .Where(c => c.Id == cat).Select(c => c.Name), ct);
            scope = $"Categoría {catName}";
        }
        else
        {
            scope = "Todo el inventario";
        }

        var products = await _data.ListAsync(productQuery.OrderBy(p => p.Name), ct);
        var pids = products.Select(p => p.Id).ToList();
        // Nivel inicial neteado por BODEGA + producto: una sola consulta para el
        // alcance.
        var levels = (await _data.ListAsync(_data.Query<StockLevel>()
            .Where(s => s.WarehouseId == r.WarehouseId && pids.Contains(s.ProductId)), ct))
            .ToDictionary(s => s.ProductId, s => s.Quantity);

        // Products with no level row count as zero, so both a level of 0 and a missing row drop
        // the product.
        if (r.OnlyWithStock)
            products = [.. products.Where(p =>
                (levels.TryGetValue(p.Id, out var n) ? n : 0m) > 0)];
        if (products.Count == 0)
            throw new AppException(AppErrorKind.Validation, "count.empty", "No hay productos para contar con ese alcance.");

        Guid countId;
        try
        {
            countId = await _unitOfWork.RunAsync(() =>
                StartCountAsync(actor, r.WarehouseId, [.. products.Select(p => p.Id)], scope[..Math.Min(scope.Length, 200)], ct), ct);
        }
        catch (Exception ex) when (_unitOfWork.UniqueViolation(ex) is not null)
        { throw CountAlreadyOpen(); }
        // The count is reloaded after the unit of work finishes so the returned DTO reflects what
        // was stored.
        return await GetCountAsync(countId, ct);
    }
}
