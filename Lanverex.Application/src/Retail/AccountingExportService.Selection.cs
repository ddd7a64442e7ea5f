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
            .Where(e => e.Source is LedgerSource.Sale or LedgerSource.SaleReturn)
            .Select(e => e.SourceId)
            .Distinct()
            .ToList();
        var pairs = await data.ListAsync(data.Query<Sale>()
            .Where(s => saleIds.Contains(s.Id))
            .Select(s => new { s.Id, s.FiscalStatus }), ct);
        // Sales that are not electronic. A sale id with no matching row is absent here, so its
        // entry counts as electronic.
        var otherSales = pairs
            .Where(s => s.FiscalStatus is not FiscalStatus.Electronic)
            .Select(s => s.Id)
            .ToHashSet();

        // Devoluciones y compras corregidas del rango: se resuelve su PurchaseEntryId para
        // cruzarlo con el PurchaseEntry del inventario.
        var returnIds = entries.Where(e => e.Source == LedgerSource.PurchaseReturn)
            .Select(e => e.SourceId).Distinct().ToList();
        // The value is null when the return has no linked purchase entry. Such returns add no id
        // to purchaseIds.
        Dictionary<Guid, Guid?> returnPurchase = (await data.ListAsync(
            data.Query<PurchaseReturn>().Where(r => returnIds.Contains(r.Id))
                 .Select(r => new { r.Id, r.PurchaseEntryId }), ct))
            .ToDictionary(r => r.Id, r => r.PurchaseEntryId);

        var correctionIds = entries.Where(e => e.Source == LedgerSource.PurchaseCorrection)
            .Select(e => e.SourceId).Distinct().ToList();
        // The cast gives both maps the same value type for the switch below.
        Dictionary<Guid, Guid?> correctionPurchase = (await data.ListAsync(
            data.Query<PurchaseCorrection>().Where(c => correctionIds.Contains(c.Id))
                 .Select(c => new { c.Id, c.PurchaseEntryId }), ct))
            .ToDictionary(c => c.Id, c => (Guid?)c.PurchaseEntryId);

        // GetValueOrDefault yields null for ids that were not loaded, and those nulls are dropped.
        Guid? Origin(JournalEntry e) => e.Source switch {
                LedgerSource.Purchase => (Guid?)e.SourceId,
                LedgerSource.PurchaseReturn => returnPurchase.GetValueOrDefault(e.SourceId),
                LedgerSource.PurchaseCorrection => correctionPurchase.GetValueOrDefault(e.SourceId),
                _ => null,
            };
        var purchaseIds = entries
            .Select(Origin)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();
        var pos = (await data.ListAsync(data.Query<PurchaseEntry>()
            .Where(p => purchaseIds.Contains(p.Id) && p.PosTicket)
            .Select(p => p.Id), ct)).ToHashSet();

        // Sale and sale-return entries stay when their sale's origin is the one asked for.
        // Purchase-side entries stay when their purchase's match against the POS tickets differs
        // from electronic; no origin counts as no match. Every other source is kept.
        return entries.Where(e => e.Source switch {
            LedgerSource.Sale or LedgerSource.SaleReturn => !otherSales.Contains(e.SourceId) == electronic,
            LedgerSource.Purchase or LedgerSource.PurchaseReturn or LedgerSource.PurchaseCorrection
                => (Origin(e) is { } b && pos.Contains(b)) != electronic,
            _ => true,
        }).ToList();
    }

    /// <summary>
    /// Filtra las <see cref="PurchaseReturn"/> del rango: <c>electronic == true</c> → se emiten;
    /// <c>false</c> → se omiten.
    /// </summary>
    private async Task<List<PurchaseReturn>> EnrichReturnsAsync(
        List<PurchaseReturn> returns, bool electronic, CancellationToken ct) {
        var ids = returns.Where(r => r.PurchaseEntryId.HasValue).Select(r => r.PurchaseEntryId!.Value).Distinct().ToList();
        var pos = (await data.ListAsync(data.Query<PurchaseEntry>()
            .Where(p => ids.Contains(p.Id) && p.PosTicket)
            .Select(p => p.Id), ct)).ToHashSet();
        return returns.Where(r => (r.PurchaseEntryId is { } b && pos.Contains(b)) != electronic).ToList();
    }
}
