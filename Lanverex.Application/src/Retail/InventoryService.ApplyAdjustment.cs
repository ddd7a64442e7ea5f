/*
 * Records a stock adjustment and reads a product's movement history. ApplyAdjustmentAsync resolves
 * and checks the warehouse, draws a document number, then records one signed stock movement per
 * request line under that number. The adjustment and an audit entry are committed together in one
 * SaveChanges at the end. KardexAsync filters a product's movements, counts them, reads one
 * newest-first page, and looks up user and warehouse names for that page in batched queries.
 */
using System.Linq.Expressions;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Retail;

public sealed partial class InventoryService
{
    public async Task<Guid> ApplyAdjustmentAsync(Actor actor, FullAdjustmentRequest request, CancellationToken ct = default)
    {
        // With no warehouse in the request, the actor's default is used, and access is then
        // checked for whichever warehouse was chosen.
        var warehouseId = request.WarehouseId ?? await DefaultWarehouseForAsync(actor, ct);
        await _access.RequireWarehouseAsync(actor, warehouseId, ct);
        string docNumber = await _series.NextAsync(SeriesKind.Adjustment, ct);
        var adjustment = new InventoryAdjustment(docNumber, _clock.UtcNow, (AdjustmentReason)request.Cause, request.Notes, actor.UserId);
        adjustment.SetWarehouse(warehouseId);
        string causeLabel = CauseLabel(request.Cause);
        // Blank or whitespace notes give just the cause label; notes "  broken " give "<label>:
        // broken", trimmed. This text is used both as each movement's reason and in the audit
        // detail.
        string reasonTail = string.IsNullOrWhiteSpace(request.Notes) ? "" : $": {request.Notes.Trim()}";
        string reason     = $"{causeLabel}{reasonTail}";
        foreach (var line in request.Lines)
        {
            var product = await RequireProductAsync(line.ProductId, ct);
            // Throws on the first product that doesn't track stock, before its line is added.
            if (!product.TrackStock)
                throw new AppException(AppErrorKind.Validation, "adjustment.no_stock", $"{product.Name} no controla inventario.");
            adjustment.AddLine(product, line.QuantityDelta);
            // A positive delta is recorded as AdjustmentIn; zero or negative is recorded as
            // AdjustmentOut. The signed delta itself is passed through, and each movement points
            // back to the adjustment by number and Id.
            await RecordAsync(product, warehouseId,
                line.QuantityDelta > 0 ? MovementType.AdjustmentIn : MovementType.AdjustmentOut,
                line.QuantityDelta, null, docNumber, adjustment.Id, reason, actor.UserId, ct,
                new StockOptions(LotNumber: line.LotNumber, ExpiresOn: line.ExpiresOn, Serials: line.Serials));
        }

        // The adjustment and audit entry are only added after every line succeeded, and nothing is
        // committed until the save below.
        _data.Add(adjustment);
        _audit.Add(new AuditEntry(_clock.UtcNow, "inventory.adjusted", actor.UserId, null, actor.Terminal, $"{docNumber} {reason}"));
        await _unitOfWork.SaveChangesAsync(ct);
        return adjustment.Id;
    }

    /// <summary>
    /// The "Kardex" — a product's movement history: each row has the date, type, reference document, quantity, the committed
    /// cost and the running balance after the movement. Filtered by warehouse and/or date range when given, and paged;
    /// returns the total number of matching rows (newest first; ties have no defined order within a page).
    /// Each row also carries who recorded it (<c>RecordedByUserName</c>), which warehouse it was recorded in (<c>WarehouseId</c>) and its display
    /// name (<c>WarehouseName</c>).
    /// </summary>
    public async Task<(IReadOnlyList<KardexEntryDto> Items, int Total)> KardexAsync(Guid productId,
        Guid? warehouseId, DateTime? fromUtc, DateTime? toUtc, int skip, int take, CancellationToken ct = default)
    {
        var q = _data.Query<StockMovement>().Where(m => m.ProductId == productId);
        if (warehouseId is { } w)
            q = q.Where(m => m.WarehouseId == w);
        if (fromUtc is { } f)
            q = q.Where(m => m.OccurredUtc >= f);
        if (toUtc is { } tt)
            q = q.Where(m => m.OccurredUtc <= tt);

        // Counted on the filtered query before ordering and paging, so Total covers all matches,
        // not just this page.
        int total = await _data.CountAsync(q, ct);
        var page  = await _data.ListAsync(q.OrderByDescending(m => m.OccurredUtc).Skip(skip).Take(take), ct);

        // Empty ids are dropped so no lookup is made for them; their rows get a null name.
        var userIds      = page.Select(m => m.UserId).Where(id => id != System.Guid.Empty).Distinct().ToList();
        var warehouseIds = page.Select(m => m.WarehouseId).Where(id => id != System.Guid.Empty).Distinct().ToList();
        // Names are fetched only for ids on the current page, and the query is skipped when there
        // are none.
        var users        = userIds.Count == 0
            ? new Dictionary<System.Guid, string>()
            : (await _data.ListAsync(_userDirectory.Query<User>().Where(u => userIds.Contains(u.Id)), ct)).ToDictionary(u => u.Id, u => u.DisplayName);
        var names        = warehouseIds.Count == 0
            ? new Dictionary<System.Guid, string>()
            : (await _data.ListAsync(_data.Query<Warehouse>().Where(x => warehouseIds.Contains(x.Id)), ct)).ToDictionary(x => x.Id, x => x.Name);

        Guid? branchId = warehouseIds.Count == 0
            ? null
            : (await _data.ListAsync(_data.Query<Warehouse>().Where(x => warehouseIds.Contains(x.Id)).Select(x => (Guid?)x.BranchId), ct)).FirstOrDefault();
        var branches = branchId is not { } b
            ? new Dictionary<System.Guid, string>()
            : (await _data.ListAsync(_data.Query<Branch>().Where(x => x.Id == b), ct)).ToDictionary(x => x.Id, x => x.Name);

        string Label(Warehouse w)
            => branches.Count > 1 && branches.TryGetValue(w.BranchId, out var bn) && !string.Equals(bn, w.Name, System.StringComparison.OrdinalIgnoreCase)
                ? $"{w.Name} · {bn}"
                : w.Name;

        // Ids missing from the lookups map to null names through GetValueOrDefault rather than
        // throwing.
        KardexEntryDto Row(StockMovement m) => new(m.OccurredUtc, (StockMovementKind)m.Type, m.DocumentNumber, m.Quantity, m.UnitCost, m.BalanceQuantity, m.AverageCost, m.Reason,
            users.GetValueOrDefault(m.UserId), m.WarehouseId, names.GetValueOrDefault(m.WarehouseId));
        return (page.Select(Row).ToList(), total);
    }
}
