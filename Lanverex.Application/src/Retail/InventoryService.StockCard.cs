using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class InventoryService
{
    /// <summary>
    /// A stock card: one product's movements in the window, newest first,
    /// with the balance after each, the opening balance before the window
    /// and the closing balance at its end.
    /// </summary>
    public async Task<KardexDto> KardexAsync(
        Actor actor, Guid productId, Guid? warehouseId,
        DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        // Without a warehouse, the card spans every warehouse the actor's scope allows.
        if (warehouseId is { } wh) await _scope.RequireWarehouseAsync(actor, wh, ct);
        var scope = await _scope.ForAsync(actor, ct);

        // Accept the range either way round.
        if (from is not null && to is not null && to < from) (from, to) = (to, from);

        var zone = (await _business.BusinessAsync(ct)).TimeZoneId;
        var start  = from is null ? null : (DateTime?)_clock.LocalToUtc(from.Value.ToDateTime(TimeOnly.MinValue), zone);
        // The end is exclusive at the local midnight after the to date, so all of that last day
        // counts. For example, to = 5 March takes everything before 6 March 00:00 local time,
        // converted to UTC.
        var endExc = to   is null ? null : (DateTime?)_clock.LocalToUtc(to.Value.AddDays(1).ToDateTime(TimeOnly.MinValue), zone);

        // The movement ledger is the kardex.
        var q = scope.Of(_db.Query<StockMovement>())
            .Where(m => m.ProductId == productId);
        if (warehouseId is { } w) q = q.Where(m => m.WarehouseId == w);

        // Everything before the window folds into one opening balance; with
        // no start there is nothing before it.
        var priorQ = q.Where(m => false);
        if (start is not null) { var s0 = start.Value; priorQ = q.Where(m => m.OccurredUtc < s0); }
        var prior = await _db.ListAsync(priorQ.GroupBy(m => m.ProductId)
                                .Select(g => g.Sum(m => m.Quantity)), ct);
        // A grouped sum over no rows returns nothing, so an empty history opens at zero.
        var priorQty = prior.FirstOrDefault();

        var inWindow = q;
        if (start is not null) { var s1 = start.Value; inWindow = inWindow.Where(m => m.OccurredUtc >= s1); }
        if (endExc is not null) { var e1 = endExc.Value; inWindow = inWindow.Where(m => m.OccurredUtc < e1); }

        var net = await _db.ListAsync(inWindow.GroupBy(m => m.ProductId)
                        .Select(g => g.Sum(m => m.Quantity)), ct);
        var netInWindow = net.FirstOrDefault();
        // This count is kept apart from the page so Truncated can tell when more rows exist.
        var total = await _db.CountAsync(inWindow, ct);

        // Id breaks ties between movements at the same instant, which keeps the order stable for
        // the walk back.
        var rows = await _db.ListAsync(
            inWindow.OrderByDescending(m => m.OccurredUtc).ThenByDescending(m => m.Id)
                    .Take(KardexMaxEntries), ct);

        // The product's average cost as it stood at the window's end, from
        // its latest movement across every warehouse.
        var avgQ = _db.Query<StockMovement>()
            .Where(m => m.ProductId == productId);
        if (endExc is not null) { var e2 = endExc.Value; avgQ = avgQ.Where(m => m.OccurredUtc < e2); }
        var avgSeed = await _db.ListAsync(avgQ.OrderByDescending(m => m.OccurredUtc).Select(m => m.AverageCost).Take(1), ct);
        var priorAverage = avgSeed.FirstOrDefault();

        var users = await UserNamesAsync(ct);
        var warehouseNames = await WarehouseLabelsAsync(rows.Select(m => m.WarehouseId).Distinct().ToList(), ct);

        // Newest first: start at the closing balance and walk it back down
        // the page, so each entry reads the balance right after it.
        var balance = priorQty + netInWindow;
        var entries = new List<KardexEntryDto>(rows.Count);
        foreach (var m in rows)
        {
            entries.Add(new KardexEntryDto(
                m.OccurredUtc, (StockMovementKind)m.Type, m.DocumentNumber, m.Quantity,
                m.UnitCost, balance, m.AverageCost, m.Reason,
                users.GetValueOrDefault(m.UserId),
                m.WarehouseId,
                warehouseNames.GetValueOrDefault(m.WarehouseId)));
            // Taking this row's quantity off leaves the balance just after the next older row. The
            // walk starts from the closing balance of the whole window, so balances stay right
            // even when the page is cut at KardexMaxEntries.
            balance -= m.Quantity;
        }

        return new KardexDto(priorQty, priorQty + netInWindow, priorAverage, entries,
            Truncated: total > rows.Count);
    }
}
