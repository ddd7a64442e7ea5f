using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Retail;

/// <summary>
/// The supply side: suppliers (with statement), purchase orders, warehouses, inter-warehouse
/// transfers, physical counts with varianza review, stock movements and a result plus a valued
/// balance.
/// </summary>
public sealed partial class InventoryOpsService
{
    public async Task<IReadOnlyList<LotDto>> GetLotsAsync(
        Actor actor, Guid? productId, bool onlyExpiring, CancellationToken ct = default)
    {
        // Either permission is enough to list lots.
        if (!actor.Can(Permissions.ProductsEdit) && !actor.Can(Permissions.InventoryCounts))
            throw AppException.Forbidden();

        IQueryable<Lot> query = (await scope.ForAsync(actor, ct)).Of(data.Query<Lot>());
        if (productId is { } pid)
            query = query.Where(l => l.ProductId == pid);

        List<Lot> lots = await data.ListAsync(query.OrderBy(l => l.ExpiresOn).Take(500), ct);
        // The expiry filter runs in memory on the 500 lots already fetched. Because they are
        // ordered by ExpiresOn ascending, the lots nearest expiry are the ones kept.
        if (onlyExpiring)
            lots = lots.Where(x => x.AlertsExpiry && InventoryPolicy.IsNearExpiry(x.ExpiresOn)).ToList();
        // Returning early skips the stock, product and warehouse lookups when nothing matched.
        if (lots.Count == 0) return [];

        List<Guid> ids = lots.Select(l => ((Entity)l).Id).ToList();
        List<LotStock> stock = await data.ListAsync(
            data.Query<LotStock>().Where(s => ids.Contains(s.LotId)), ct);
        // The balance is the sum over every warehouse holding the lot. A lot with no stock rows
        // gets 0 from GetValueOrDefault below.
        Dictionary<Guid, decimal> balance = stock.GroupBy(s => s.LotId)
                                                 .ToDictionary(g => g.Key, g => g.Sum(s => s.Quantity));
        Dictionary<Guid, Product> products = await ProductsAsync(lots.Select(l => l.ProductId).Distinct(), ct);
        Dictionary<Guid, Warehouse> sites = await WarehousesAsync(stock.Select(s => s.WarehouseId).Distinct(), ct);

        return lots.Select(lot =>
        {
            // There is one entry per stock row, in row order. A warehouse missing from the lookup
            // shows as "—".
            var where = stock.Where(s => s.LotId == ((Entity)lot).Id)
                             .Select(s => sites.TryGetValue(s.WarehouseId, out Warehouse? w) ? w.Name : "—")
                             .ToList();
            // If the product cannot be found, its Id text stands in for the name, so a row is
            // never dropped.
            return new LotDto(lot.ProductId,
                               products.TryGetValue(lot.ProductId, out Product? p) ? p.Name : lot.ProductId.ToString(),
                               ((Entity)lot).Id, lot.Number, lot.ExpiresOn,
                               balance.GetValueOrDefault(((Entity)lot).Id), InventoryPolicy.IsNearExpiry(lot.ExpiresOn),
                               lot.AlertsExpiry, where);
        }).ToList();
    }

    public async Task<IReadOnlyList<SerialDto>> FindSerialsAsync(
        Actor actor, string? serial, Guid? productId, CancellationToken ct = default)
    {
        IQueryable<SerialItem> query = (await scope.ForAsync(actor, ct)).Of(data.Query<SerialItem>());
        if (!string.IsNullOrWhiteSpace(serial))
        {
            // The input is trimmed and upper-cased before the substring match. A blank or
            // whitespace-only serial applies no serial filter.
            string s = serial.Trim().ToUpperInvariant();
            query = query.Where(x => x.Serial.Contains(s));
        }
        if (productId is { } pid)
            query = query.Where(x => x.ProductId == pid);

        List<SerialItem> items = await data.ListAsync(query.OrderBy(x => x.Serial).Take(500), ct);
        return await ToSerialDtosAsync(items, ct);
    }

    internal async Task<List<SerialDto>> ToSerialDtosAsync(
        IReadOnlyList<SerialItem> items, CancellationToken ct)
    {
        IEnumerable<Guid> pids = items.Select(i => i.ProductId).Distinct();
        Dictionary<Guid, Product> products = await ProductsAsync(pids, ct);
        IEnumerable<Guid> whIds = items.Select(i => i.WarehouseId).Distinct();
        Dictionary<Guid, Warehouse> warehouses = await WarehousesAsync(whIds, ct);
        // Only serials with a customer take part in the name lookup. Serials without one, or whose
        // customer is not found, get a null name.
        IEnumerable<Guid> customerIds = items.Where(i => i.CustomerId is not null)
                                        .Select(i => i.CustomerId!.Value).Distinct();
        Dictionary<Guid, string> customers = await CustomersAsync(customerIds, ct);

        // A null Status becomes "sold" when SoldOnTime is set, otherwise an empty string. The sold
        // flag is true if either the status is Sold or SoldOnTime is set.
        return items.Select(i => new SerialDto(
            i.ProductId,
            products.TryGetValue(i.ProductId, out Product? p) ? p.Name : i.ProductId.ToString(),
            ((Entity)i).Id, i.Serial, i.Status ?? (i.SoldOnTime is null ? "" : "sold"),
            i.Status == SerialStatuses.Sold || i.SoldOnTime is not null,
            i.WarrantyMonths, i.SoldAtUtc,
            i.CustomerId,
            i.CustomerId is { } cid && customers.TryGetValue(cid, out string? cName) ? cName : null,
            i.SoldInvoiceId, i.SoldDocumentNumber,
            i.WarrantyVoidedAtUtc, i.WarrantyVoidReason,
            i.WarehouseId,
            warehouses.TryGetValue(i.WarehouseId, out Warehouse? w) ? w.Name : i.WarehouseId.ToString())).ToList();
    }

    private async Task<PurchaseOrder> RequireOrderAsync(Guid id, CancellationToken ct) =>
        await data.FirstOrDefaultAsync(data.Query<PurchaseOrder>().Where(o => o.Id == id), ct)
        ?? throw AppException.NotFound("po.not_found", "Orden de compra no encontrada.");

    /// <summary>
    /// Resends is read before the lock and compared after it. A difference means the transfer was
    /// corrected and resent in between, so the caller gets a conflict and must reopen it instead of
    /// acting on the lines it loaded first.
    /// </summary>
    private async Task<StockTransfer> LockTransferAsync(Guid id, CancellationToken ct)
    {
        StockTransfer transfer = await RequireTransferAsync(id, ct);
        int resends = transfer.Resends;
        // The lock is taken on the instance already loaded, so the comparison below sees any
        // change the lock brings in.
        await data.LockAsync(transfer, ct);
        if (transfer.Resends != resends)
            throw AppException.Conflict("transfer.changed",
                "El traslado " + transfer.Number + " se corrigió y se volvió a enviar mientras tanto. Ábralo de nuevo.");
        return transfer;
    }

    private async Task<StockTransfer> RequireTransferAsync(Guid id, CancellationToken ct) =>
        await data.FirstOrDefaultAsync(data.Query<StockTransfer>().Where(t => t.Id == id), ct)
        ?? throw AppException.NotFound("transfer.not_found", "Traslado no encontrado.");

    private async Task<PhysicalCount> RequireCountAsync(Guid id, CancellationToken ct) =>
        await data.FirstOrDefaultAsync(data.Query<PhysicalCount>().Where(c => c.Id == id), ct)
        ?? throw AppException.NotFound("count.not_found", "Conteo no encontrado.");

    private static SupplierDto ToDto(Supplier s) => new(
        ((Entity)s).Id,
        s.Name,
        s.TaxId,
        s.ContactName,
        s.Phone,
        s.Email,
        s.Address,
        s.IsActive,
        s.CreditDays,
        0m,
        (CustomerDocType)s.DocumentType,
        TaxProfiles.ToDto(s.Tax),
        s.Retentions);

    private async Task<List<PurchaseOrderDto>> ToDtosAsync(
        IReadOnlyList<PurchaseOrder> orders, CancellationToken ct)
    {
        Dictionary<Guid, Supplier> suppliers = (await data.ListAsync(data.Query<Supplier>(), ct))
                                               .ToDictionary(s => ((Entity)s).Id);
        Dictionary<Guid, string> warehouses = (await data.ListAsync(data.Query<Warehouse>(), ct))
                                              .ToDictionary(w => ((Entity)w).Id, w => w.Name);
        Dictionary<Guid, string> users = await inventory.UserNamesAsync(ct);

        // Unknown supplier or warehouse ids fall back to their Guid text. Lines are emitted in
        // LineNo order whatever order they are stored in.
        return orders.Select(o => new PurchaseOrderDto(
            ((Entity)o).Id, o.Number, o.SupplierId,
            suppliers.TryGetValue(o.SupplierId, out Supplier? s) ? s.Name : o.SupplierId.ToString(),
            warehouses.TryGetValue(o.WarehouseId, out string? w) ? w : o.WarehouseId.ToString(),
            o.TotalCost, o.CreatedUtc, o.UserId, Display(users, o.UserId),
            o.Lines.OrderBy(l => l.LineNo).Select(l => new PurchaseOrderLineDto(
                l.LineNo, l.ProductId, l.ProductCode, l.ProductName,
                l.Quantity, l.UnitCost, l.Received,
                l.PresentationId, l.PresentationName, l.Factor)).ToList())).ToList();
    }

    private async Task<List<TransferDto>> ToDtosAsync(
        IReadOnlyList<StockTransfer> transfers, CancellationToken ct)
    {
        Dictionary<Guid, string> warehouses = (await data.ListAsync(data.Query<Warehouse>(), ct))
                                              .ToDictionary(w => ((Entity)w).Id, w => w.Name);
        Dictionary<Guid, string> users = await inventory.UserNamesAsync(ct);

        // The lot of every transferred unit, when there was one — for the carta de porte.
        List<Guid> lotIds = transfers.SelectMany(t => t.Lines).Where(l => l.LotId is not null)
                                     .Select(l => l.LotId!.Value).Distinct().ToList();
        // With no lots on any line the query is skipped. Lines whose lot is not found get a null
        // lot number.
        Dictionary<Guid, string> lotNumbers = lotIds.Count == 0 ? []
            : (await data.ListAsync(data.Query<Lot>().Where(l => lotIds.Contains(((Entity)l).Id)), ct))
              .ToDictionary(l => ((Entity)l).Id, l => l.Number);

        // Both warehouse names fall back to the Id text, so a transfer between deleted warehouses
        // still shows.
        return transfers.Select(t => new TransferDto(
            ((Entity)t).Id, t.Number,
            t.FromWarehouseId,
            warehouses.TryGetValue(t.FromWarehouseId, out string? f) ? f : t.FromWarehouseId.ToString(),
            t.ToWarehouseId,
            warehouses.TryGetValue(t.ToWarehouseId, out string? d) ? d : t.ToWarehouseId.ToString(),
            t.Note, t.Status, t.CreatedUtc, t.UserId, Display(users, t.UserId),
            t.ShippedUtc, t.ReceivedUtc,
            t.Lines.OrderBy(l => l.LineNo).Select(l => new TransferLineDto(
                l.LineNo, l.ProductId, l.ProductCode, l.ProductName, l.Quantity,
                l.LotId, l.LotId is { } lid && lotNumbers.TryGetValue(lid, out string? ln) ? ln : null)).ToList(),
            t.TransportDocId, t.TransportDescription, t.CarrierTaxId, t.CarrierName,
            t.DriverTaxId, t.DriverName, t.Plate, t.DestinationName, t.DestinationAddress,
            t.Resends, t.ChangeReason)).ToList();
    }

    private async Task<List<CountDto>> ToDtosAsync(
        IReadOnlyList<PhysicalCount> counts, CancellationToken ct, bool withLines)
    {
        Dictionary<Guid, string> warehouses = (await data.ListAsync(data.Query<Warehouse>(), ct))
                                              .ToDictionary(w => ((Entity)w).Id, w => w.Name);
        Dictionary<Guid, string> users = await inventory.UserNamesAsync(ct);

        // Line totals and match figures come from the count itself, so they stay filled in when
        // withLines is false and the line list is empty.
        return counts.Select(c => new CountDto(
            ((Entity)c).Id, c.Number, c.WarehouseId,
            warehouses.TryGetValue(c.WarehouseId, out string? w) ? w : c.WarehouseId.ToString(),
            c.Status, c.Notes, c.CreatedUtc, c.ClosedUtc,
            c.UserId, Display(users, c.UserId), c.AuthorizedByUserId, Display(users, c.AuthorizedByUserId),
            c.AuthorizedUtc, c.ReopenReason,
            c.Lines.Count, c.CountedLines, c.MatchedLines, c.DivergentLines,
            c.PositiveAdjustment, c.NegativeAdjustment,
            InventoryPolicy.CountNeedsAuthorization(c),
            withLines ? c.Lines.OrderBy(l => l.ProductName).Select(l =>
                    new CountLineDto(l.ProductId, l.ProductCode, l.ProductName, l.Expected, l.Counted,
                                     l.Difference, l.Status, l.Notes, l.CountedUtc, l.UnitCost,
                                     // Legacy counts (no frozen baseline) fall back to the live
                                     // number, which keeps their old behaviour.
                                     l.ExpectedAtCount is { } baseline
                                         ? InventoryPolicy.IsLargeCountDifference(baseline, l.Difference, l.UnitCost)
                                         : InventoryPolicy.IsLargeLine(l)))
                      .ToList()
                : new List<CountLineDto>())).ToList();
    }
}
