/*
 * Builds the history of one serial. It finds the serial and checks the actor's access to its
 * current warehouse. Next it collects the documents whose lines name the serial, plus any layaway
 * it is reserved in. It then loads the movements tied to those documents, to its source document
 * number, or whose reason names it. From there it reuses the lot-history steps of
 * LoadContextAsync, Split, Group and ToEvent. It also adds events for rejected transfers and
 * delivered layaways, sorts the events by time, and adds notes where the trail has gaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>Los caminos que recorre un producto: por un lote, o por una serie.</summary>
public sealed partial class TraceabilityService(IDataStore data, IClock clock, ReferenceData reference,
    InventoryService inventory, InventoryOpsService ops, SiteScope sites)
{
    public async Task<SerialHistoryDto> GetSerialHistoryAsync(Actor actor, Guid serialId, CancellationToken ct = default)
    {
        var item = await data.FirstOrDefaultAsync(data.Query<SerialItem>()
            .Where(s => s.Id == serialId), ct)
                ?? throw AppException.NotFound("serial.not_found", "Serie no encontrada.");
        // The access check runs before any documents or movements are loaded.
        await sites.RequireWarehouseAsync(actor, item.WarehouseId, ct);
        var site = await sites.ForAsync(actor, ct);
        var pid = item.ProductId;
        var serial = item.Serial;

        // Todos los documentos que mencionan esta serie.
        // Las líneas llevan varias series separadas por coma; solo cuentan las que
        // la nombran.
        var documents = new HashSet<Guid>();
        // The query's Contains is a substring match, so Naming checks each comma-separated token
        // again. Example: serial "AB1" matches "AB12, CD3" in the query, but Naming drops that
        // row.
        documents.UnionWith(Naming(await data.ListAsync(data.Query<PurchaseEntryLine>()
            .Where(l => l.ProductId == pid && l.Serials != null && l.Serials.Contains(serial))
            .Select(l => new { l.PurchaseEntryId, l.Serials }), ct), x => x.PurchaseEntryId, x => x.Serials, serial));
        documents.UnionWith(Naming(await data.ListAsync(data.Query<SaleLine>()
            .Where(l => l.ProductId == pid && l.Serials != null && l.Serials.Contains(serial))
            .Select(l => new { l.SaleId, l.Serials }), ct), x => x.SaleId, x => x.Serials, serial));
        documents.UnionWith(Naming(await data.ListAsync(data.Query<StockTransferLine>()
            .Where(l => l.ProductId == pid && l.Serials != null && l.Serials.Contains(serial))
            .Select(l => new { l.TransferId, l.Serials }), ct), x => x.TransferId, x => x.Serials, serial));
        documents.UnionWith(Naming(await data.ListAsync(data.Query<PurchaseReturnLine>()
            .Where(l => l.ProductId == pid && l.Serials != null && l.Serials.Contains(serial))
            .Select(l => new { l.PurchaseReturnId, l.Serials }), ct), x => x.PurchaseReturnId, x => x.Serials, serial));
        // SaleId counts as a document here only when it is the id of a layaway.
        if (item.SaleId is { } reservedIn && await data.AnyAsync(data.Query<Layaway>()
                .Where(l => l.Id == reservedIn), ct) is var apartada && apartada)
            documents.Add(reservedIn);
        var ids = documents.ToList();
        var source = item.SourceDocument;

        // The query matches the serial anywhere in the reason. The in-memory pass then keeps only
        // reasons that name it as a token after the serials mark. A movement on the source
        // document counts only when it is incoming (quantity above zero).
        var movements = (await data.ListAsync(data.Query<StockMovement>()
                .Where(m => m.ProductId == pid && (
                    (m.DocumentId != null && ids.Contains(m.DocumentId.Value)) ||
                    (source != null && m.DocumentNumber == source && m.Quantity > 0) ||
                    (m.Reason != null && m.Reason.Contains(serial)))), ct))
            .Where(m => (m.DocumentId is { } d && documents.Contains(d)) ||
                (source != null && m.DocumentNumber == source && m.Quantity > 0) ||
                NamesSerial(m.Reason, serial))
            .ToList();

        // All found document ids are loaded, even those without a movement. The rejected transfers
        // and layaways below are read from this context.
        var context = await LoadContextAsync(movements
            .Where(m => m.DocumentId != null)
            .Select(m => m.DocumentId!.Value)
            .Union(ids)
            .ToList(), ct);
        var (kept, hidden) = Split(movements, context, site);

        var events = Group(kept)
            .Select(g => ToEvent(g.First, g.Movements, context, item, null))
            .ToList();

        // Los traslados de esta serie que el destino rechazó se muestran como un
        // evento propio.
        foreach (var t in context.Transfers.Values.Where(t => ids.Contains(t.Id) && t.RejectedUtc != null))
        {
            // A rejected transfer is hidden only when the site sees neither end.
            if (!site.AllowsWarehouse(t.FromWarehouseId) && !site.AllowsWarehouse(t.ToWarehouseId))
            {
                hidden++;
                continue;
            }
            // Shown at the destination warehouse, with no kind, quantity or balance, because no
            // stock movement stands behind it.
            events.Add(new TraceEventDto(t.RejectedUtc!.Value, null, "Traslado rechazado por el destino",
                t.Number, context.Warehouse(t.ToWarehouseId),
                Join($"{context.Warehouse(t.FromWarehouseId)} → {context.Warehouse(t.ToWarehouseId)}", t.RejectReason),
                context.User(t.RejectedById), null, null));
        }

        // Los apartados entregados que cerraron el ciclo.
        foreach (var l in context.Layaways.Values.Where(l => l.Status == LayawayStatus.Completed && l.ClosedUtc != null))
        {
            // Every completed layaway in the context is considered, including those reached only
            // through movements.
            if (!site.AllowsWarehouse(l.WarehouseId)) { hidden++; continue; }
            events.Add(new TraceEventDto(l.ClosedUtc!.Value, null, "Apartado entregado",
                l.Number, context.Warehouse(l.WarehouseId), Join($"Cliente {l.CustomerName}", l.SaleNumber is null
                    ? null : $"venta {l.SaleNumber}"), null, null, null));
        }

        // The added events were appended at the end, so the list is sorted again.
        events = events.OrderBy(e => e.OccurredUtc).ToList();

        // The notes explain a state the events do not account for.
        var notes = new List<string>();

        // Estado actual sin el movimiento que lo explique.
        if (item.Status == SerialStatus.WrittenOff && !events.Any(e => e.Kind is StockMovementKind.AdjustmentOut or
                StockMovementKind.PhysicalCount or StockMovementKind.VoucherOut or StockMovementKind.PurchaseReturn))
            notes.Add("La serie está dada de baja, pero el ajuste o egreso que la sacó no guardó qué serie era. Búsquelo en el kardex del producto.");

        // The entry note is added only when nothing is hidden, since a hidden event could be the
        // entry.
        if (hidden == 0 && !events.Any(e => e.Kind is StockMovementKind.Initial or StockMovementKind.Purchase or
                StockMovementKind.AdjustmentIn or StockMovementKind.VoucherIn))
            notes.Add(source is null
                ? "No se encontró el documento con que entró la serie."
                : $"La serie entró con {source}, pero ese documento no aparece en el kardex del producto.");

        // The converter takes a list, so it is given this single item and the first result is
        // used.
        var dto = (await ops.ToSerialDtosAsync([item], ct))[0];
        return new SerialHistoryDto(dto, events, hidden, notes);
    }

    /// <summary>
    /// Los documentos cuyas series, separadas por coma, incluyen esta. La consulta
    /// trae también las filas que solo contienen su código como parte de otra serie;
    /// aquí quedan fuera.
    /// </summary>
    private static IEnumerable<Guid> Naming<T>(IEnumerable<T> rows, Func<T, Guid> id, Func<T, string?> serials, string serial) =>
        rows.Where(r => (serials(r) ?? "").Split(',').Any(s => string.Equals(s.Trim(), serial, StringComparison.OrdinalIgnoreCase)))
            .Select(id);

    /// <summary>Los nombres de bodegas, usuarios y documentos que muestra el historial.</summary>
    private async Task<TraceContext> LoadContextAsync(List<Guid> ids, CancellationToken ct)
    {
        // Sales are loaded first because the original sale ids of returns come from them.
        var sales = (await data.ListAsync(data.Query<Sale>()
            .Where(s => ids.Contains(s.Id))
            .Select(s => new SaleInfo(s.Id, s.Kind, s.CustomerName, s.OriginalSaleId, s.Reason)), ct))
            .ToDictionary(s => s.Id);
        // Only returns carry an original sale. With none, the second sales query is skipped.
        var originals = sales.Values.Where(s => s.OriginalSaleId != null)
            .Select(s => s.OriginalSaleId!.Value).Distinct().ToList();

        // Warehouses and users are loaded in full. The other maps hold only the given ids, and an
        // id that is absent from a table simply has no entry.
        return new TraceContext
        {
            Warehouses = (await data.ListAsync(data.Query<Warehouse>()
                .Select(w => new { w.Id, w.Name }), ct)).ToDictionary(w => w.Id, w => w.Name),
            Users = await inventory.UserNamesAsync(ct),
            Purchases = (await data.ListAsync(data.Query<PurchaseEntry>()
                .Where(p => ids.Contains(p.Id))
                .Select(p => new { p.Id, p.SupplierName, p.InvoiceReference }), ct))
                .ToDictionary(p => p.Id, p => (p.SupplierName, p.InvoiceReference)),
            Sales = sales,
            OriginalSales = originals.Count == 0 ? [] :
                (await data.ListAsync(data.Query<Sale>()
                    .Where(s => originals.Contains(s.Id))
                    .Select(s => new { s.Id, s.Number }), ct)).ToDictionary(s => s.Id, s => s.Number),
            Transfers = (await data.ListAsync(data.Query<StockTransfer>()
                .Where(t => ids.Contains(t.Id))
                .Select(t => new TransferInfo(t.Id, t.Number, t.FromWarehouseId, t.ToWarehouseId, t.Notes,
                    t.RejectedUtc, t.RejectedById, t.RejectReason)), ct))
                .ToDictionary(t => t.Id),
            PurchaseReturns = (await data.ListAsync(data.Query<PurchaseReturn>()
                .Where(r => ids.Contains(r.Id))
                .Select(r => new { r.Id, r.SupplierName, r.PurchaseNumber }), ct))
                .ToDictionary(r => r.Id, r => (r.SupplierName, r.PurchaseNumber)),
            Layaways = (await data.ListAsync(data.Query<Layaway>()
                .Where(l => ids.Contains(l.Id))
                .Select(l => new LayawayInfo(l.Id, l.Number, l.CustomerName, l.WarehouseId, l.Status, l.ClosedUtc,
                    l.SaleNumber)), ct))
                .ToDictionary(l => l.Id),
        };
    }

    /// <summary>
    /// The rejection fields feed the "rejected by the destination" event, and the warehouse ids
    /// drive both the site check and the route text.
    /// </summary>
    private sealed record TransferInfo(Guid Id, string Number, Guid FromWarehouseId, Guid ToWarehouseId,
        string? Notes, DateTime? RejectedUtc, Guid? RejectedById, string? RejectReason);
    private sealed record SaleInfo(Guid Id, SaleKind Kind, string CustomerName, Guid? OriginalSaleId, string? Reason);
    private sealed record LayawayInfo(Guid Id, string Number, string CustomerName, Guid WarehouseId,
        LayawayStatus Status, DateTime? ClosedUtc, string? SaleNumber);
}
