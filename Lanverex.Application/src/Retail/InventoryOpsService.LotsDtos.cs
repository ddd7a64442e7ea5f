/*
 * Turns stored lots, purchase orders, stock transfers and count lines into DTOs for callers of the
 * service. Each method gathers the ids its records refer to, fetches the related names in one
 * batched query per kind, and fills the DTOs from in-memory dictionaries. A reference with no
 * matching row gives an empty string or null rather than an error.
 */
using Microsoft.Extensions.DependencyInjection;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using Lanverex.Reporting;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Retail;

public sealed partial class InventoryOpsService
{

    /// Lots, optionally filtered to a product and/or the expiring window (expires within the business alert days, unexpired). Branch-scoped via lot stock.
    public async Task<IReadOnlyList<LotDto>> GetLotsAsync(Actor actor, Guid? productId, bool onlyExpiring, CancellationToken ct)
    {
        // The site filter is applied only to the lot stock query below, so a lot with no stock in
        // the actor's scope is still listed, with quantity 0.
        SiteFilter s = await scope.ForAsync(actor, ct);
        BusinessProfile b = await business.BusinessAsync(ct);
        // Today is the calendar date in the business time zone, not UTC, so expiry comparisons
        // flip at local midnight.
        DateOnly today = DateOnly.FromDateTime(clock.ToLocal(clock.UtcNow, b.TimeZoneId));
        IQueryable<Lot> q = db.Query<Lot>();
        if (productId is { } pid) q = q.Where(l => l.ProductId == pid);
        // With ExpiryWarningDays = 30 and today = 1 March, lots expiring from 1 March to 31 March
        // inclusive match; both ends are inclusive.
        if (onlyExpiring) { DateOnly limit = today.AddDays(b.ExpiryWarningDays); q = q.Where(l => l.ExpiresOn != null && l.ExpiresOn <= limit); }
        // Expired and undated lots are excluded in the query, before the 1000 cap is applied.
        List<Lot> lots = await db.ListAsync(q.Where(l => l.ExpiresOn != null && l.ExpiresOn >= today).OrderBy(l => l.ExpiresOn).Take(1000), ct);
        List<Guid> lotIds = lots.Select(l => l.Id).ToList();
        // Stock rows are summed per lot across every in-scope site; lots absent from the
        // dictionary read as 0 through GetValueOrDefault.
        var qty = (await db.ListAsync(s.Of(db.Query<LotStock>()).Where(x => lotIds.Contains(x.LotId)), ct)).GroupBy(x => x.LotId).ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));
        List<Guid> pids = lots.Select(l => l.ProductId).Distinct().ToList();
        // Only id, code and name are projected; a lot whose product row is missing gets empty code
        // and name.
        var products = (await db.ListAsync(db.Query<Product>().Where(p => pids.Contains(p.Id)).Select(p => new { p.Id, p.Code, p.Name }), ct)).ToDictionary(p => p.Id);
        // The non-null assertion holds because the query already dropped undated lots; days left
        // is the DayNumber gap, so a lot expiring today gives 0 and tomorrow gives 1.
        return lots.Where(l => l.ExpiresOn >= today).Select(l => new LotDto(l.Id, l.ProductId, products.GetValueOrDefault(l.ProductId)?.Code ?? "", products.GetValueOrDefault(l.ProductId)?.Name ?? "", l.Number, l.ExpiresOn, qty.GetValueOrDefault(l.Id), l.ExpiresOn!.Value.DayNumber - today.DayNumber)).ToList();
    }

    public async Task<IReadOnlyList<PurchaseOrderDto>> ToDtosAsync(IReadOnlyList<PurchaseOrder> orders, CancellationToken ct)
    {
        // Three distinct id lists mean exactly three lookup queries however many orders are
        // passed.
        var supplierIds = orders.Select(o => o.SupplierId).Distinct().ToList();
        var whIds = orders.Select(o => o.WarehouseId).Distinct().ToList();
        var userIds = orders.Select(o => o.UserId).Distinct().ToList();
        var suppliers = (await db.ListAsync(db.Query<Supplier>().Where(s => supplierIds.Contains(s.Id)), ct)).ToDictionary(s => s.Id);
        var warehouses = (await db.ListAsync(db.Query<Warehouse>().Where(x => whIds.Contains(x.Id)), ct)).ToDictionary(x => x.Id, x => x.Name);
        var users = (await db.ListAsync(db.Query<User>().Where(u => userIds.Contains(u.Id)).Select(u => new { u.Id, u.DisplayName }), ct)).ToDictionary(u => u.Id, u => u.DisplayName);
        // A missing supplier yields an empty name but a null email; lines are sorted by LineNo,
        // and null product code or name becomes empty.
        return [.. orders.Select(o => new PurchaseOrderDto(o.Id, o.Number, o.SupplierId, suppliers.GetValueOrDefault(o.SupplierId)?.Name ?? "", suppliers.GetValueOrDefault(o.SupplierId)?.Email, o.WarehouseId, warehouses.GetValueOrDefault(o.WarehouseId, ""), o.CreatedUtc, o.ExpectedOn, o.Notes, (PurchaseOrderState)o.Status, o.Total, users.GetValueOrDefault(o.UserId, ""), o.Lines.OrderBy(l => l.LineNo).Select(l => new PurchaseOrderLineDto(l.LineNo, l.ProductId, l.ProductCode ?? "", l.ProductName ?? "", l.Quantity, l.UnitCost, l.Received, l.PresentationId, l.PresentationName, l.Factor)).ToList()))];
    }

    /// <summary>
    /// Every warehouse is loaded because TransfersAsync needs both names and branch ids for the
    /// source and destination of each transfer.
    /// </summary>
    private async Task<IReadOnlyList<TransferDto>> ToDtosAsync(IReadOnlyList<StockTransfer> list, CancellationToken ct) =>
        await TransfersAsync(list, (await db.ListAsync(db.Query<Warehouse>(), ct)).ToDictionary(w => w.Id), ct);

    private async Task<IReadOnlyList<TransferDto>> TransfersAsync(IReadOnlyList<StockTransfer> list, Dictionary<Guid, Warehouse> all, CancellationToken ct)
    {
        List<Guid> lotIds = list.SelectMany(t => t.Lines).Where(l => l.LotId != null).Select(l => l.LotId!.Value).Distinct().ToList();
        // Sender, receiver and rejecter ids are merged into one set so display names come from a
        // single query.
        List<Guid> userIds = list.Select(t => t.SentById).Concat(list.Where(t => t.ReceivedById != null).Select(t => t.ReceivedById!.Value)).Concat(list.Where(t => t.RejectedById != null).Select(t => t.RejectedById!.Value)).Distinct().ToList();
        var warehouses = all.ToDictionary(kv => kv.Key, kv => kv.Value.Name);
        var users = (await db.ListAsync(db.Query<User>().Where(u => userIds.Contains(u.Id)).Select(u => new { u.Id, u.DisplayName }), ct)).ToDictionary(u => u.Id, u => u.DisplayName);
        var lots = (await db.ListAsync(db.Query<Lot>().Where(l => lotIds.Contains(l.Id)), ct)).ToDictionary(l => l.Id, l => l.Number);
        // An unknown sender name becomes empty, while receiver and rejecter names stay null when
        // the id is absent or unmatched; an unmatched lot gives a null lot number.
        return list.Select(t => new TransferDto(t.Id, t.Number, t.FromWarehouseId, warehouses.GetValueOrDefault(t.FromWarehouseId, ""), t.ToWarehouseId, warehouses.GetValueOrDefault(t.ToWarehouseId, ""), t.SentUtc, users.GetValueOrDefault(t.SentById, ""), t.ReceivedUtc, t.ReceivedById is { } rid ? users.GetValueOrDefault(rid) : null, (TransferState)t.Status, t.Notes,
            t.Lines.OrderBy(l => l.LineNo).Select(l => new TransferLineDto(l.LineNo, l.ProductId, l.ProductCode, l.ProductName, l.Quantity, l.UnitCost, l.LotId is { } lid ? lots.GetValueOrDefault(lid) : null, l.Serials)).ToList(),
            t.SentById, t.RejectReason, t.RejectedById is { } jid ? users.GetValueOrDefault(jid) : null, t.RejectedUtc, t.Resends, all.GetValueOrDefault(t.FromWarehouseId)?.BranchId, all.GetValueOrDefault(t.ToWarehouseId)?.BranchId, t.SentSellerName, t.ReceivedSellerName, t.ReturnReason)).ToList();
    }

    /// <summary>
    /// The expected quantity from the dictionary takes precedence; the line's stored Expected is
    /// used only when its product has no entry.
    /// </summary>
    private static List<CountLineDto> CountLines(IEnumerable<PhysicalCountLine> lines, Dictionary<Guid, decimal> expected)
        => lines.Select(l => LineDto(l, expected.GetValueOrDefault(l.ProductId, l.Expected))).ToList();
}
