using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>Operación de inventario: conteo físico/arqueo y consignación.</summary>
public sealed partial class InventoryOpsService(
    IAppDbContext db, IUnitOfWork unitOfWork, IDocumentNumbers numbers, IClock clock, IStock stock,
    IAuthorizationService authz, IAuditLog audit, ICurrentScope scope, IWarehouseAccess warehouseAccess)
{
    public async Task<Guid> StartCountAsync(Actor actor, Guid warehouseId, IReadOnlyCollection<Guid> productIds,
        CancellationToken ct)
    {
        // Single throws if the warehouse id does not exist.
        var warehouse = (await db.ListAsync(db.Query<Warehouse>().Where(w => w.Id == warehouseId), ct)).Single();
        var pids = productIds.Distinct().ToList();
        var products = await db.ListAsync(db.Query<Product>().Where(p => pids.Contains(p.Id)), ct);
        // The warehouse is locked before the open-count check, so two starts for the same
        // warehouse cannot both pass it.
        await db.LockAsync(warehouse, ct);
        if (await db.AnyAsync(db.Query<PhysicalCount>()
                .Where(c => c.WarehouseId == warehouseId && c.Status == PhysicalCountStatus.Open), ct))
            throw CountAlreadyOpen();
        var number = await numbers.NextAsync(SeriesKind.Count, ct);
        var count = new PhysicalCount(number, warehouse.Id, scope, clock.UtcNow, actor.UserId);
        var levels = (await db.ListAsync(db.Query<StockLevel>()
            .Where(s => s.WarehouseId == warehouseId && pids.Contains(s.ProductId)), ct))
            .ToDictionary(s => s.ProductId, s => s.Quantity);
        // Requested ids with no product are skipped. A product with no stock level starts with an
        // expected quantity of 0.
        foreach (var product in products)
            count.AddProduct(product, levels.GetValueOrDefault(product.Id));
        db.Add(count);
        await unitOfWork.SaveChangesAsync(ct);
        return count.Id;
    }

    /// <summary>Conciliar un conteo: las diferencias se vuelven un ajuste auditado. Si hay
    /// diferencias grandes, la conciliación requiere permiso de inventario o autorización.</summary>
    public async Task<int> ApplyCountAsync(Actor actor, Guid id, Guid? authorizationId,
        CancellationToken ct)
    {
        // The count row is locked before it is read, so a second concurrent apply waits and then
        // fails the Open check instead of adjusting twice.
        await db.LockIdAsync<PhysicalCount>(id, ct, false);
        var count = await RequireCountAsync(id, ct);
        await warehouseAccess.RequireWarehouseAsync(actor, count.WarehouseId, ct);
        if (count.Status != PhysicalCountStatus.Open)
            throw AppException.Conflict("count.closed", "El conteo ya fue conciliado o anulado.");
        // Only counted lines are reconciled. Uncounted lines never produce an adjustment.
        var doneLines = count.Lines.Where(l => l.Counted).ToList();
        var expected = await ExpectedAtCountAsync(count, doneLines, ct);
        foreach (var line in doneLines) line.Reconcile(expected[line.ProductId]);
        var diffs = doneLines.Where(l => l.Difference != 0).ToList();
        Guid? approver = null;
        // Size is the absolute difference times unit cost. Example: -4 units at a cost of 30
        // weighs 120 against the threshold. One large line puts the whole count under approval.
        if (diffs.Any(l => Math.Abs(l.Difference) * l.UnitCost > LedgerRules.LargeDifferenceThreshold))
        {
            // Without the permission or an authorization to check, this fails early. Otherwise
            // RequireAsync decides, and its result is recorded as the approver in the audit.
            if (!actor.Has("inventory.manage") && authorizationId is null)
                throw AppException.Forbidden("count.authorization_required",
                    "El conteo tiene diferencias grandes: lo concilia quien puede ajustar inventario o un supervisor con su PIN.");
            approver = await authz.RequireAsync(actor, "inventory.manage", authorizationId,
                "inventory.adjusted", ct);
        }
        // With no differences, no adjustment number is drawn, but the count is still closed and
        // audited with zero differences.
        string? adjustmentNumber = null;
        if (diffs.Count > 0)
        {
            adjustmentNumber = await numbers.NextAsync(SeriesKind.Adjustment, ct);
            var adjustment = new InventoryAdjustment(adjustmentNumber, clock.UtcNow, AdjustmentReason.Inventory,
                $"Conteo {count.Number}", actor.UserId);
            adjustment.SetWarehouse(count.WarehouseId);
            foreach (var line in diffs)
            {
                var product = await stock.RequireProductAsync(line.ProductId, ct);
                adjustment.AddLine(product, line.Difference);
                // Each difference becomes a stock movement tied to the adjustment number and id.
                await stock.RecordAsync(product, count.WarehouseId, MovementType.InventoryCount, line.Difference,
                    null, adjustmentNumber, adjustment.Id, $"Conteo físico {count.Number}", actor.UserId, ct);
            }
            db.Add(adjustment);
        }
        count.MarkApplied(actor.UserId, clock.UtcNow, adjustmentNumber);
        audit.Add(new AuditEntry(clock.UtcNow, "inventory.adjusted", actor.UserId, approver, actor.Terminal,
            $"Conteo {count.Number} conciliado: {diffs.Count} diferencia(s)" +
            (adjustmentNumber is null ? "" : $", ajuste {adjustmentNumber}")));
        // The count, the adjustment, the movements and the audit entry are all saved in this one
        // call.
        await unitOfWork.SaveChangesAsync(ct);
        return 0;
    }

    /// <summary>Qué había en un conteo <b>en el tiempo en que se hizo</b>.</summary>
    private async Task<Dictionary<Guid, decimal>> ExpectedAtCountAsync(PhysicalCount count,
        IReadOnlyCollection<PhysicalCountLine> done, CancellationToken ct)
    {
        var pids = done.Select(line => line.ProductId).ToList();
        var moves = (await db.ListAsync(db.Query<StockMovement>()
            .Where(m => m.WarehouseId == count.WarehouseId && pids.Contains(m.ProductId))
            .Select(m => new { m.ProductId, m.OccurredUtc, m.Quantity }), ct))
            .Select(m => (m.ProductId, m.OccurredUtc, m.Quantity)).ToList();
        // A line with no counted time keeps its start snapshot. Otherwise, every movement up to
        // and including that time is added to it. Example: snapshot 10, with movements -3 and +1
        // at or before the counted time, gives 8.
        return done.ToDictionary(l => l.ProductId,
            l => l.CountedUtc is not { } at ? l.Expected
                : l.Expected + moves.Where(m => m.ProductId == l.ProductId && m.OccurredUtc <= at).Sum(m => m.Quantity));
    }

    /// <summary>Los faltantes sin resolver, con el stock vigente.</summary>
    public async Task<IReadOnlyList<ShortageDto>> OpenShortagesAsync(int take, CancellationToken ct)
    {
        var rows = await db.ListAsync(db.Query<StockShortage>().Where(s => s.Status == ShortageStatus.Open)
            .OrderByDescending(s => s.OccurredUtc).Take(take), ct);
        var productIds = rows.Select(s => s.ProductId).Distinct().ToList();
        var products = (await db.ListAsync(db.Query<Product>().Where(p => productIds.Contains(p.Id)), ct))
            .ToDictionary(p => p.Id);
        var warehouses = (await db.ListAsync(db.Query<Warehouse>(), ct)).ToDictionary(w => w.Id, w => w.Name);
        var stock = (await db.ListAsync(db.Query<StockLevel>().Where(s => productIds.Contains(s.ProductId)), ct))
            .ToDictionary(s => (s.ProductId, s.WarehouseId), s => s.Quantity);
        var users = (await db.ListAsync(db.Query<Lanverex.Domain.Identity.User>(), ct))
            .ToDictionary(u => u.Id, u => u.DisplayName);
        return rows.Select(s =>
        {
            products.TryGetValue(s.ProductId, out var product);
            // A product that no longer exists is listed with a placeholder name and empty code and
            // unit.
            return new ShortageDto(s.Id, s.OccurredUtc, s.ProductId, product?.Code ?? "",
                product?.Name ?? "Producto eliminado", product?.Unit ?? "", s.WarehouseId,
                warehouses.GetValueOrDefault(s.WarehouseId, ""), s.Quantity, s.BalanceAfter,
                stock.GetValueOrDefault((s.ProductId, s.WarehouseId)), s.MovementType, s.DocumentNumber,
                users.GetValueOrDefault(s.UserId, ""), s.Status, s.ResolvedUtc, s.ResolvedByName, s.Resolution);
        }).ToList();
    }

    public async Task<IReadOnlyList<LotDto>> LotsAsync(Guid? productId, bool includeFinished, bool? bundlesOnly,
        int take, CancellationToken ct)
    {
        var query = db.Query<Lot>();
        if (!includeFinished) query = query.Where(l => l.Quantity > 0);
        if (bundlesOnly is { } ofBundle) query = query.Where(l => l.OfBundle == ofBundle);
        if (productId is { } pid) query = query.Where(l => l.ProductId == pid);
        var lots = await db.ListAsync(query.OrderBy(l => l.ExpiresOn).Take(take), ct);
        var pids = lots.Select(l => l.ProductId).Distinct().ToList();
        var products = (await db.ListAsync(db.Query<Product>()
            .Where(p => pids.Contains(p.Id))
            .Select(p => new { p.Id, p.Code, p.Name }), ct))
            .ToDictionary(p => p.Id);
        var lotIds = lots.Select(l => l.Id).ToList();
        // The stock of a lot is summed over every warehouse that holds it.
        var qty = (await db.ListAsync(db.Query<StockLevel>()
            .Where(s => s.LotId != null && lotIds.Contains(s.LotId.Value))
            .GroupBy(s => s.LotId!.Value)
            .Select(g => new { g.Key, Qty = g.Sum(s => s.Quantity) }), ct))
            .ToDictionary(x => x.Key, x => x.Qty);
        // Days to expiry use the local date. Expiring two days after today gives 2, a past date
        // goes negative, and a lot with no expiry gives null.
        var today = DateOnly.FromDateTime(clock.UtcNow.ToLocalTime().DateTime);
        // Lots with zero stock across all levels are dropped unless a product is given. Because
        // Take already ran, fewer than take rows can come back.
        return lots.Where(l => qty.GetValueOrDefault(l.Id) != 0 || productId is not null)
            .Select(l => new LotDto(l.Id, l.ProductId, products.GetValueOrDefault(l.ProductId)?.Code ?? "", products.GetValueOrDefault(l.ProductId)?.Name ?? "",
            l.Number, l.ExpiresOn, qty.GetValueOrDefault(l.Id), l.ExpiresOn is { } e ? e.DayNumber - today.DayNumber : null))
            .ToList();
    }
}
