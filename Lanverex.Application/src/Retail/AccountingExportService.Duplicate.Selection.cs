/*
 * Filters one period's journal entries before export: sales-side entries whose source id is a sale
 * invoice are dropped, and purchase-side entries are kept by a set lookup compared with the
 * electronic flag.
 */
using Lanverex.Domain.Accounting;
using Microsoft.EntityFrameworkCore;

namespace Lanverex.Application.Retail;

public sealed partial class AccountingExportService
{
    public async Task<AccountingExport> BuildAsync(DateOnly from, DateOnly to, bool electronic, CancellationToken ct)
    {
        var entries = await _entries.ForPeriodAsync(from, to, ct);
        // The purchase side of a credit note (a return / a correction) links back to its original purchase.
        var returnPurchase = await _db.ReturnOfPurchaseNotes.AsNoTracking().ToDictionaryAsync(r => r.InvoiceId!.Value, r => r.OriginalPurchaseId, ct);
        // Both maps throw on a null InvoiceId, via .Value, or on two notes sharing one, since
        // ToDictionaryAsync rejects duplicate keys.
        var correctionPurchase = await _db.CorrectionOfPurchaseNotes.AsNoTracking().ToDictionaryAsync(c => c.InvoiceId!.Value, c => c.OriginalPurchaseId, ct);
        var otherSales = (await _db.Invoices.AsNoTracking().Where(i => i.Kind == InvoiceKind.Sale).Select(i => i.Id).ToListAsync(ct)).ToHashSet();
        var pos = (await _db.Purchases.AsNoTracking().Where(p => p.InvoiceId != null).Select(p => p.InvoiceId!.Value).ToListAsync(ct)).ToHashSet();
        // The purchase-side match is compared with electronic: when electronic is true, an id
        // found in pos gives true != true and is excluded, while one not found is kept.
        bool included(JournalEntry e) => e.Source switch
        {
            LedgerSource.Invoice or LedgerSource.CreditNote => !otherSales.Contains(e.SourceId),
            LedgerSource.Purchase or LedgerSource.ReturnOfPurchase or LedgerSource.CorrectionOfPurchase
                => (originPurchase(e) is { } b && pos.Contains(b)) != electronic,
            _ => true,
        };
        // A note absent from its map yields null, which counts as no match.
        Guid? originPurchase(JournalEntry e) => e.Source switch
        {
            LedgerSource.Purchase => e.SourceId,
            LedgerSource.ReturnOfPurchase => returnPurchase.GetValueOrDefault(e.SourceId),
            LedgerSource.CorrectionOfPurchase => correctionPurchase.GetValueOrDefault(e.SourceId),
            _ => null,
        };
        return await _export.BuildAsync(entries.Where(included).ToList(), from, to, ct);
    }
}
