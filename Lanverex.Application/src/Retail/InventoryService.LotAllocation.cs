/*
 * Part of the inventory service that records incoming stock against lots and reads back a
 * product's movement history. AllocateAsync offsets negative balances held by the product's other
 * lots in one warehouse, then sends the rest to the target lot through ApplyLotAsync. It returns
 * one pair per lot it touched, with the lot id in the first element. KardexAsync loads the actor's
 * scoped movements newest first. It then resolves user names and warehouse labels and maps each
 * movement to a KardexEntryDto.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

public sealed partial class InventoryService
{
    /// <summary>
    /// Covers the negative balances that the product's other lots hold in the
    /// warehouse first, in lot order. Whatever quantity is left is applied to
    /// the given lot.
    /// </summary>
    public async Task<List<(Guid? locationId, decimal quantity)>> AllocateAsync(
        Product product, Guid lotId, Guid warehouseId,
        decimal quantity, CancellationToken ct = default)
    {
        // Only ids are loaded, and the target lot is excluded so it cannot offset itself.
        var found = await _store.ListAsync(
            _store.Query<Lot>().Where(l => l.ProductId == product.Id
         && l.Id != lotId).Select(l => l.Id), ct);

        var lotIds = found;
        List<LotStock> stocks;
        // With no other lots the stock query is skipped and allocation goes straight to the target
        // lot.
        if (lotIds.Count == 0)
            stocks = [];
        else
        {
            var query = _store.Query<LotStock>().Where(s => lotIds.Contains(s.LotId)
         && s.WarehouseId == warehouseId
         && s.Quantity < 0);
            stocks = await _store.ListAsync(query, ct);
        }

        var remaining = quantity;
        var list = new List<(Guid? locationId, decimal quantity)>();
        foreach (var stock in stocks.OrderBy(s => s.LotId))
        {
            if (remaining <= 0)
                break;
            // Takes the smaller of the deficit and what is left: a stock of -3 with 5 remaining
            // gives balance 3, leaving 2.
            var balance = Math.Min(-stock.Quantity, remaining);
            stock.Apply(balance);
            list.Add((stock.LotId, balance));
            remaining -= balance;
        }

        // A zero or negative quantity never enters this branch or the loop, so the result is an
        // empty list.
        if (remaining > 0)
        {
            await ApplyLotAsync(lotId, warehouseId, remaining, ct);
            list.Add((lotId, remaining));
        }

        return list;
    }

    /// <summary>Kardex del producto: los últimos movimientos del alcance, los más recientes primero.</summary>
    public async Task<IReadOnlyList<KardexEntryDto>> KardexAsync(
        Actor actor, Guid productId, int take, CancellationToken ct = default)
    {
        var filter = await _tenancy.ForAsync(actor, ct);
        var movements = await _store.ListAsync(
            filter.Of(_store.Query<StockMovement>())
                .Where(m => m.ProductId == productId)
                .OrderByDescending(m => m.OccurredUtc)
                .Take(Math.Clamp(take, 1, KardexMaxEntries)), ct);

        var users = await UserNamesAsync(ct);
        var warehouseIds = movements.Select(m => m.WarehouseId).Distinct().ToList();
        var warehouses = await _store.ListAsync(
            _store.Query<Warehouse>().Where(w => warehouseIds.Contains(w.Id)), ct);

        var branchList = await _store.ListAsync(_store.Query<Branch>(), ct);
        var branches = branchList.ToDictionary(b => b.Id, b => b.Name);
        var names = warehouses.ToDictionary(w => w.Id, w => WarehouseLabel(w, branches));

        // A warehouse id with no loaded warehouse gets a null label.
        return movements.Select(m => ToKardexEntry(m, users, names)).ToList();
    }

    /// <summary>La bodega con su sede al lado, cuando la sede se llama distinto.</summary>
    private static string WarehouseLabel(Warehouse w, Dictionary<Guid, string> branches) =>
        branches.TryGetValue(w.BranchId, out var branch) && !string.Equals(branch, w.Name, StringComparison.OrdinalIgnoreCase)
            ? $"{w.Name} · {branch}" : w.Name;

    /// <summary>Una línea del kardex: el movimiento con el saldo y el promedio que dejó.</summary>
    private static KardexEntryDto ToKardexEntry(StockMovement m, Dictionary<Guid, string> users, Dictionary<Guid, string> names) =>
        new(m.OccurredUtc, (StockMovementKind)m.Type, m.DocumentNumber, m.Quantity, m.UnitCost, m.BalanceQuantity,
            m.AverageCost, m.Reason ?? "", users.GetValueOrDefault(m.UserId, ""), m.WarehouseId, names.GetValueOrDefault(m.WarehouseId));
}
