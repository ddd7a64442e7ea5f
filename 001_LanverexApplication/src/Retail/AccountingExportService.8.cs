using Lanverex.Application.Abstractions;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class AccountingExportService {
    /// <summary>
    /// Filtra los <see cref="JournalEntry"/> del rango según su origen. Las ventas y compras
    /// relacionadas se cargan en lote (sin N+1) sobre <see cref="IDataStore"/>.
    /// </summary>
    private async Task<List<JournalEntry>> EnrichSelectionAsync(
        List<JournalEntry> entries, bool electronic, CancellationToken ct) {
        var saleIds = entries
            .Where(e => e.Source is LedgerSource.Sale or LedgerSource.SaleRefund)
            .Select(e => e.SourceId)
            .Distinct()
            .ToList();
        var pairs = await _data.ListAsync(_data.Query<Sale>()
            .Where(s => saleIds.Contains(s.Id))
            .Select(s => new { s.Id, s.FiscalStatus }), ct);
        // Any status other than Accepted or Pending marks the sale for exclusion. A sale id with
        // no matching row is absent here, so its entry is not excluded on this ground.
        var otherSales = pairs
            .Where(s => s.FiscalStatus is not FiscalStatus.Accepted and not FiscalStatus.Pending)
            .Select(s => s.Id)
            .ToHashSet();

        // Devoluciones y compras corregidas del rango: se resuelve su PurchaseEntryId para
        // cruzarlo con el PurchaseEntry del inventario.
        var returnIds = entries.Where(e => e.Source == LedgerSource.Return)
            .Select(e => e.SourceId).Distinct().ToList();
        // The value is null when the return has no linked purchase entry. Such returns add no id
        // to purchaseIds.
        Dictionary<Guid, Guid?> returnPurchase = (await _data.ListAsync(
            _data.Query<PurchaseReturn>().Where(r => returnIds.Contains(r.Id))
                 .Select(r => new { r.Id, r.PurchaseEntryId }), ct))
            .ToDictionary(r => r.Id, r => r.PurchaseEntryId);

        var correctionIds = entries.Where(e => e.Source == LedgerSource.Correction)
            .Select(e => e.SourceId).Distinct().ToList();
        // The cast gives both maps the same value type for the switch below.
        Dictionary<Guid, Guid?> correctionPurchase = (await _data.ListAsync(
            _data.Query<PurchaseCorrection>().Where(c => correctionIds.Contains(c.Id))
                 .Select(c => new { c.Id, c.PurchaseEntryId }), ct))
            .ToDictionary(c => c.Id, c => (Guid?)c.PurchaseEntryId);

        // GetValueOrDefault yields null for ids that were not loaded, and those nulls are dropped.
        var purchaseIds = entries
            .Select(e => e.Source switch {
                LedgerSource.Purchase => (Guid?)e.SourceId,
                LedgerSource.Return => returnPurchase.GetValueOrDefault(e.SourceId),
                LedgerSource.Correction => correctionPurchase.GetValueOrDefault(e.SourceId),
                _ => null,
            })
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();
        var pos = (await _data.ListAsync(_data.Query<PurchaseEntry>()
            .Where(p => purchaseIds.Contains(p.Id) && p.PosTicket)
            .Select(p => p.Id), ct)).ToHashSet();

        // Sale entries stay only when electronic is set and their sale is not in otherSales.
        // Purchase entries stay when they carry a POS ticket or closing id, or their purchase
        // entry is flagged PosTicket. Return and Correction entries stay only when electronic.
        // Every other source is kept.
        return entries.Where(e => e.Source == LedgerSource.Sale
            ? electronic && otherSales is not null && !(e.Source is LedgerSource.Sale or LedgerSource.SaleRefund && otherSales.Contains(e.SourceId))
            : e.Source == LedgerSource.Purchase
                ? e.PosTicket is not null || e.PosClosingId is not null || pos.Contains(e.SourceId)
                : e.Source is LedgerSource.Return or LedgerSource.Correction
                    ? electronic
                    : true).ToList();
    }

    /// <summary>
    /// Filtra las <see cref="PurchaseReturn"/> del rango: <c>electronic == true</c> → se emiten;
    /// <c>false</c> → se omiten.
    /// </summary>
    private async Task<List<PurchaseReturn>> EnrichReturnsAsync(
        List<PurchaseReturn> returns, bool electronic, CancellationToken ct) {
        var ids = returns.Where(r => r.PurchaseEntryId.HasValue).Select(r => r.PurchaseEntryId!.Value).Distinct().ToList();
        var pos = (await _data.ListAsync(_data.Query<PurchaseEntry>()
            .Where(p => ids.Contains(p.Id) && p.PosTicket)
            .Select(p => p.Id), ct)).ToHashSet();
        return returns.Where(r => electronic).ToList();
    }
}
