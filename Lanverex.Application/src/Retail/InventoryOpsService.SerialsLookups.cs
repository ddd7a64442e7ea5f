/*
 * Looks up serial-numbered items and holds the shared loaders of the partial inventory service.
 * FindSerialsAsync narrows the serial items that the actor's scope returns. ToSerialDtosAsync then
 * loads products, warehouses and customers with one query each into dictionaries keyed by Id, and
 * joins them to the items in memory. The Require helpers fetch a purchase order, transfer or count
 * by Id and throw a not-found error when none exists. LockTransferAsync also rejects a transfer
 * that changed between the read and the lock.
 */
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

    public async Task<IReadOnlyList<SerialDto>> FindSerialsAsync(
        Actor actor, string? serial, Guid? productId, CancellationToken ct = default)
    {
        // Every filter below narrows the query that the scope returns for this actor, never the
        // full table.
        IQueryable<SerialItem> query = (await scope.ForAsync(actor, ct)).Of(data.Query<SerialItem>());
        if (!string.IsNullOrWhiteSpace(serial))
        {
            // The search is a substring test on trimmed, upper-cased text: " ab12 " becomes "AB12"
            // and matches any serial that contains exactly "AB12".
            string s = serial.Trim().ToUpperInvariant();
            query = query.Where(x => x.Serial.Contains(s));
        }
        if (productId is { } pid)
            query = query.Where(x => x.ProductId == pid);

        // Rows are sorted by serial and capped at 500, so a broad search returns only the first
        // 500 in that order.
        List<SerialItem> items = await data.ListAsync(query.OrderBy(x => x.Serial).Take(500), ct);
        return await ToSerialDtosAsync(items, ct);
    }

    internal async Task<List<SerialDto>> ToSerialDtosAsync(
        IReadOnlyList<SerialItem> items, CancellationToken ct)
    {
        // Distinct keeps each lookup to one query however many items share a product, warehouse or
        // customer.
        IEnumerable<Guid> pids = items.Select(i => i.ProductId).Distinct();
        Dictionary<Guid, Product> products = await ProductsAsync(pids, ct);
        IEnumerable<Guid> whIds = items.Select(i => i.WarehouseId).Distinct();
        Dictionary<Guid, Warehouse> warehouses = await WarehousesAsync(whIds, ct);
        IEnumerable<Guid> customerIds = items.Where(i => i.CustomerId is not null)
                                        .Select(i => i.CustomerId!.Value).Distinct();
        Dictionary<Guid, string> customers = await CustomersAsync(customerIds, ct);

        // Today is taken in the business time zone, and a warranty stays active through its last
        // day. A missing product shows its Id text as the name.
        DateOnly today = DateOnly.FromDateTime(clock.ToLocal(clock.UtcNow, (await business.BusinessAsync(ct)).TimeZoneId));
        // A missing product gives an empty code, and a missing warehouse shows its Id text. The
        // customer name is null when there is no customer or it wasn't found. For example, a
        // warranty ending today counts as active, one that ended yesterday does not, and no
        // warranty gives false.
        return items.Select(i => new SerialDto(
            i.Id, i.ProductId,
            products.TryGetValue(i.ProductId, out Product? p) ? p.Code : "",
            p?.Name ?? i.ProductId.ToString(),
            i.Serial, (SerialState)i.Status,
            warehouses.TryGetValue(i.WarehouseId, out Warehouse? w) ? w.Name : i.WarehouseId.ToString(),
            i.SourceDocument, i.SaleNumber!,
            i.CustomerId is { } cid && customers.TryGetValue(cid, out string? cName) ? cName : null!,
            i.SoldUtc, i.WarrantyUntil, i.WarrantyUntil is { } wu && wu >= today)).ToList();
    }

    private async Task<Dictionary<Guid, Product>> ProductsAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        var list = ids.ToList();
        // An empty id list returns an empty dictionary, so the TryGetValue fallbacks above apply.
        return (await data.ListAsync(data.Query<Product>().Where(p => list.Contains(p.Id)), ct)).ToDictionary(p => p.Id);
    }

    private async Task<Dictionary<Guid, Warehouse>> WarehousesAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        var list = ids.ToList();
        return (await data.ListAsync(data.Query<Warehouse>().Where(w => list.Contains(w.Id)), ct)).ToDictionary(w => w.Id);
    }

    private async Task<Dictionary<Guid, string>> CustomersAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        var list = ids.ToList();
        return (await data.ListAsync(data.Query<Lanverex.Domain.Customers.Customer>().Where(c => list.Contains(c.Id)), ct)).ToDictionary(c => c.Id, c => c.Name);
    }

    private async Task<PurchaseOrder> RequireOrderAsync(Guid id, CancellationToken ct) =>
        await data.FirstOrDefaultAsync(data.Query<PurchaseOrder>().Where(o => o.Id == id), ct)
        ?? throw AppException.NotFound("po.not_found", "Orden de compra no encontrada.");

    private async Task<StockTransfer> LockTransferAsync(Guid id, CancellationToken ct)
    {
        StockTransfer transfer = await RequireTransferAsync(id, ct);
        // Resends is read before the lock so that it can be compared after the lock.
        int resends = transfer.Resends;
        await data.LockAsync(transfer, ct);
        // A different count means the transfer was corrected and resent since it was read, so the
        // caller must reopen it rather than act on stale data.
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

    /// <summary>
    /// Passes a literal 0m in the decimal position between credit days and document type, and casts
    /// the stored document type to the contract enum.
    /// </summary>
    private static SupplierDto ToDto(Supplier s) => new(
        s.Id,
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

}
