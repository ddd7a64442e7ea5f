/*
 * Runs the physical count cycle for one warehouse and lists unresolved stock shortages.
 * StartCountAsync opens a count that snapshots each product's stock level. ApplyCountAsync later
 * reconciles the counted lines inside a transaction, rebuilding what each product should have held
 * at its counted time from that snapshot plus later movements. Nonzero differences become one
 * inventory adjustment with a stock movement per line, the count is marked applied and an audit
 * entry is written; a large difference needs the inventory manage permission or an authorization.
 * Shortage rows become DTOs with names and current stock, using empty or placeholder text when a
 * lookup misses.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>Operación de inventario: conteo físico/arqueo y consignación.</summary>
public sealed partial class InventoryOpsService
{
    public async Task<Guid> StartCountAsync(Actor actor, Guid warehouseId, IReadOnlyCollection<Guid> productIds,
        string scope, CancellationToken ct)
    {
        // Single throws when the warehouse id matches no row, so an unknown warehouse stops the
        // count before anything is written.
        var warehouse = (await db.ListAsync(db.Query<Warehouse>().Where(w => w.Id == warehouseId), ct)).Single();
        // Repeated ids are dropped, and ids with no matching product are skipped silently because
        // only products that were found get a line.
        var pids = productIds.Distinct().ToList();
        var products = await db.ListAsync(db.Query<Product>().Where(p => pids.Contains(p.Id)), ct);
        // The warehouse is locked before the open-count check, so the check and the save of the
        // new count both happen while the lock is held.
        await db.LockAsync(warehouse, ct);
        if (await db.AnyAsync(db.Query<PhysicalCount>()
                .Where(c => c.WarehouseId == warehouseId && c.Status == PhysicalCountStatus.Open), ct))
            throw CountAlreadyOpen();
        var number = await numbers.NextAsync(SeriesKind.PhysicalCount, ct);
        var count = new PhysicalCount(number, warehouse.Id, scope, clock.UtcNow, actor.UserId);
        // A product with no stock level row in this warehouse gets a snapshot of 0 through
        // GetValueOrDefault.
        var levels = (await db.ListAsync(db.Query<StockLevel>()
            .Where(s => s.WarehouseId == warehouseId && pids.Contains(s.ProductId)), ct))
            .ToDictionary(s => s.ProductId, s => s.Quantity);
        foreach (var product in products)
            count.AddProduct(product, levels.GetValueOrDefault(product.Id));
        db.Add(count);
        await unitOfWork.SaveChangesAsync(ct);
        return count.Id;
    }

    /// <summary>Conciliar un conteo: las diferencias se vuelven un ajuste auditado. Si hay
    /// diferencias grandes, la conciliación requiere permiso de inventario o autorización.</summary>
    public async Task<CountDto> ApplyCountAsync(
        Actor actor, Guid id, Guid? authorizationId = null, CancellationToken ct = default)
    {
        actor.Require("inventory.counts");
        // The reconciliation runs in a transaction and the DTO is read afterwards, so the result
        // reflects what was saved.
        await _tx.RunAsync(() => ApplyCountCoreAsync(actor, id, authorizationId, ct), ct);
        return await GetCountAsync(id, ct);
    }

    private async Task<int> ApplyCountCoreAsync(Actor actor, Guid id, Guid? authorizationId,
        CancellationToken ct)
    {
        // The count is locked before it is loaded, so the status check below runs while the lock
        // is held.
        await db.LockIdAsync<PhysicalCount>(id, ct, false);
        var count = await RequireCountAsync(id, ct);
        await warehouseAccess.RequireWarehouseAsync(actor, count.WarehouseId, ct);
        if (count.Status != PhysicalCountStatus.Open)
            throw AppException.Conflict("count.closed", "El conteo ya fue conciliado o anulado.");
        // Lines never counted are left out entirely: they get no reconciliation, no difference and
        // no adjustment line.
        var doneLines = count.Lines.Where(l => l.Counted != null).ToList();
        var expected = await ExpectedAtCountAsync(count, doneLines, ct);
        foreach (var line in doneLines) line.Reconcile(expected[line.ProductId]);
        var diffs = doneLines.Where(l => l.Difference != 0).ToList();
        Guid? approver = null;
        // A line is large by InventoryPolicy's count rule, the one its CountLineDto shows. One
        // large line puts the whole count under approval.
        if (diffs.Any(l => InventoryPolicy.IsLargeCountDifference(expected[l.ProductId], l.Difference, l.UnitCost)))
        {
            // Without the manage permission an authorization id is mandatory. With it,
            // authz.RequireAsync is still called, and its result is recorded as the approver in
            // the audit entry.
            if (!actor.Has("inventory.manage") && authorizationId is null)
                throw AppException.Forbidden("count.authorization_required",
                    "El conteo tiene diferencias grandes: lo concilia quien puede ajustar inventario o un supervisor con su PIN.");
            approver = await authz.RequireAsync(actor, "inventory.manage", authorizationId,
                "inventory.adjusted", ct);
        }
        string? adjustmentNumber = null;
        if (diffs.Count > 0)
        {
            // An adjustment number is drawn only when at least one difference exists, so a count
            // that matches stock uses no adjustment number.
            adjustmentNumber = await numbers.NextAsync(SeriesKind.Adjustment, ct);
            var adjustment = new InventoryAdjustment(adjustmentNumber, clock.UtcNow, AdjustmentReason.PhysicalCount,
                $"Conteo {count.Number}", actor.UserId);
            adjustment.SetWarehouse(count.WarehouseId);
            foreach (var line in diffs)
            {
                var product = await stock.RequireProductAsync(line.ProductId, ct);
                adjustment.AddLine(product, line.Difference);
                // Each difference is booked with its sign as is: a difference of -2 lowers the
                // warehouse stock by 2, and +3 raises it by 3.
                await stock.RecordAsync(product, count.WarehouseId, MovementType.PhysicalCount, line.Difference,
                    null, adjustmentNumber, adjustment.Id, $"Conteo físico {count.Number}", actor.UserId, ct);
            }
            db.Add(adjustment);
        }
        // With no differences the count is still marked applied, with a null adjustment number and
        // an audit text that has no adjustment suffix.
        count.MarkApplied(actor.UserId, clock.UtcNow, adjustmentNumber);
        audit.Add(new AuditEntry(clock.UtcNow, "inventory.adjusted", actor.UserId, approver, actor.Terminal,
            $"Conteo {count.Number} conciliado: {diffs.Count} diferencia(s)" +
            (adjustmentNumber is null ? "" : $", ajuste {adjustmentNumber}")));
        await unitOfWork.SaveChangesAsync(ct);
        // ApplyCountAsync does not use this value.
        return 0;
    }

    /// <summary>Qué había en un conteo <b>en el tiempo en que se hizo</b>.</summary>
    private async Task<Dictionary<Guid, decimal>> ExpectedAtCountAsync(PhysicalCount count,
        IReadOnlyCollection<PhysicalCountLine> done, CancellationToken ct)
    {
        // Movements are fetched once, up to the latest counted time among the lines. With no
        // counted lines, Max returns null and the opening time is used instead. ToDictionary
        // throws if two lines share a product id.
        var pids = done.Select(line => line.ProductId).ToList();
        var moves = await PostCountMovementsAsync(count, pids, done.Max(l => l.CountedUtc) ?? count.OpenedUtc, ct);
        // A line with no counted time keeps its start snapshot. Otherwise, every movement after the
        // opening up to and including that time is added to it. Example: snapshot 10, with movements -3 and +1
        // at or before the counted time, gives 8.
        return done.ToDictionary(l => l.ProductId,
            l => l.CountedUtc is not { } at ? l.Expected
                : l.Expected + moves.Where(m => m.ProductId == l.ProductId && m.OccurredUtc <= at).Sum(m => m.Quantity));
    }

    /// <summary>Los faltantes sin resolver, con el stock vigente.</summary>
    public async Task<IReadOnlyList<ShortageDto>> OpenShortagesAsync(int take, CancellationToken ct)
    {
        // Only pending shortages are listed, newest first, with at most take rows.
        var rows = await db.ListAsync(db.Query<StockShortage>().Where(s => s.Status == StockShortageStatus.Pending)
            .OrderByDescending(s => s.OccurredUtc).Take(take), ct);
        return await ToShortageDtosAsync(rows, ct);
    }

    /// <summary>
    /// Missing lookups fall back instead of failing: an unknown product shows an empty code and
    /// unit with the deleted-product name, an unknown warehouse or user shows an empty string, and
    /// a product with no stock entry shows 0. Status and movement type are cast straight to the DTO
    /// enums.
    /// </summary>
    private static ShortageDto ToShortageDto(StockShortage s, Dictionary<Guid, Product> products, Dictionary<Guid, string> warehouses,
        Dictionary<(Guid ProductId, Guid WarehouseId), decimal> stock, Dictionary<Guid, string> users)
    {
            products.TryGetValue(s.ProductId, out var product);
            return new ShortageDto(s.Id, s.OccurredUtc, s.ProductId, product?.Code ?? "",
                product?.Name ?? "Producto eliminado", product?.Unit ?? "", s.WarehouseId,
                warehouses.GetValueOrDefault(s.WarehouseId, ""), s.Quantity, s.BalanceAfter,
                stock.GetValueOrDefault((s.ProductId, s.WarehouseId)), (StockMovementKind)s.MovementType, s.DocumentNumber,
                users.GetValueOrDefault(s.UserId, ""), (ShortageState)s.Status, s.ResolvedUtc, s.ResolvedByName, s.Resolution);
    }

}
