using Lanverex.Application.Abstractions;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Payroll;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Accounting;

/// <summary>
/// Posts the datable documents into the journal in one sweep. A document gets an entry
/// dated by when it happened; its void contributes a second entry dated by when it was voided: so
/// after a void the journal holds both, and the books show the correction exactly where the
/// correction took place.
/// </summary>
public sealed partial class LedgerService : ILedgerPoster
{
    /// <summary>
    /// Posts the documents of a date range that the journal does not hold yet, together with the voids
    /// of that range whose reversing entry is still missing.
    /// </summary>
    public async Task PostAsync(DateTime startUtc, DateTime endUtc, CancellationToken ct)
    {
        // Neither query runs here. Both stay IQueryable and are folded into every document query
        // below as a subquery, so each list is filtered against the journal as it stands when that
        // list is fetched. Sequence 0 marks a document's own entry, and this set is matched
        // against document ids.
        var posted = data.Query<JournalEntry>()
            .Where(e => e.Sequence == 0)
            .Select(e => e.SourceId);
        // Sequence 1 marks a reversing entry. Voids are matched on the id of the document they
        // cancel (CashMovementId, DocumentId, or the card, run, payment or treasury document
        // itself), so each document is reversed at most once, whatever its void record's own id
        // is.
        var voided = data.Query<JournalEntry>()
            .Where(e => e.Sequence == 1)
            .Select(e => e.SourceId);

        // Every range is half-open (start inclusive, end exclusive), so consecutive sweeps such as
        // [00:00, 06:00) and [06:00, 12:00) neither overlap nor leave a gap. Documents are picked
        // by when they happened; voids and deactivations by when they were voided. Each list is
        // awaited before the next query starts.
        var batch = new LedgerBatch
        {
            Sales = await data.ListAsync<Sale>(data.Query<Sale>()
                .Where(s => s.IssuedUtc >= startUtc && s.IssuedUtc < endUtc && !posted.Contains(s.Id)), ct),
            Purchases = await data.ListAsync<PurchaseEntry>(data.Query<PurchaseEntry>()
                .Where(p => p.OccurredUtc >= startUtc && p.OccurredUtc < endUtc && !posted.Contains(p.Id)), ct),
            Returns = await data.ListAsync<PurchaseReturn>(data.Query<PurchaseReturn>()
                .Where(r => r.OccurredUtc >= startUtc && r.OccurredUtc < endUtc && !posted.Contains(r.Id)), ct),
            Corrections = await data.ListAsync<PurchaseCorrection>(data.Query<PurchaseCorrection>()
                .Where(c => c.OccurredUtc >= startUtc && c.OccurredUtc < endUtc && !posted.Contains(c.Id)), ct),
            ClosedSessions = await data.ListAsync<CashSession>(data.Query<CashSession>()
                .Where(s => s.ClosedUtc != null && s.ClosedUtc >= startUtc && s.ClosedUtc < endUtc
                    && !posted.Contains(s.Id)), ct),
            Receipts = await data.ListAsync<CashReceipt>(data.Query<CashReceipt>()
                .Where(r => r.IssuedUtc >= startUtc && r.IssuedUtc < endUtc && !posted.Contains(r.Id)), ct),
            SupplierPayments = await data.ListAsync<SupplierPayment>(data.Query<SupplierPayment>()
                .Where(p => p.OccurredUtc >= startUtc && p.OccurredUtc < endUtc && !posted.Contains(p.Id)), ct),
            ManualDebts = await data.ListAsync<ManualDebt>(data.Query<ManualDebt>()
                .Where(d => d.CreatedUtc >= startUtc && d.CreatedUtc < endUtc && !posted.Contains(d.Id)), ct),
            CashMovements = await data.ListAsync<CashMovement>(data.Query<CashMovement>()
                .Where(m => m.OccurredUtc >= startUtc && m.OccurredUtc < endUtc && !m.Automatic
                    && !posted.Contains(m.Id)), ct),
            CashMovementVoids = await data.ListAsync<CashMovementVoid>(data.Query<CashMovementVoid>()
                .Where(v => v.VoidedUtc >= startUtc && v.VoidedUtc < endUtc && !voided.Contains(v.CashMovementId)), ct),
            DocumentVoids = await data.ListAsync<DocumentVoid>(data.Query<DocumentVoid>()
                .Where(v => v.VoidedUtc >= startUtc && v.VoidedUtc < endUtc && !voided.Contains(v.DocumentId)), ct),
            CancelledLayaways = await data.ListAsync<Layaway>(data.Query<Layaway>()
                .Where(l => l.Status == LayawayStatus.Cancelled && l.ClosedUtc >= startUtc
                    && l.ClosedUtc < endUtc
                    && !posted.Contains(l.Id)), ct),
            DeactivatedCards = await data.ListAsync<GiftCard>(data.Query<GiftCard>()
                .Where(c => c.DeactivatedUtc >= startUtc && c.DeactivatedUtc < endUtc
                    && c.ForfeitedAmount > 0 && !voided.Contains(c.Id)), ct),
            StockMovements = await PendingStockAsync(startUtc, endUtc, ct),
            PayrollRuns = await data.ListAsync<PayrollRun>(data.Query<PayrollRun>()
                .Where(r => r.CreatedUtc >= startUtc && r.CreatedUtc < endUtc && !posted.Contains(r.Id)), ct),
            VoidedPayrollRuns = await data.ListAsync<PayrollRun>(data.Query<PayrollRun>()
                .Where(r => r.VoidedUtc >= startUtc && r.VoidedUtc < endUtc
                    && !voided.Contains(r.Id)), ct),
            PayrollPayments = await data.ListAsync<PayrollPayment>(data.Query<PayrollPayment>()
                .Where(p => p.OccurredUtc >= startUtc && p.OccurredUtc < endUtc && !posted.Contains(p.Id)), ct),
            VoidedPayrollPayments = await data.ListAsync<PayrollPayment>(data.Query<PayrollPayment>()
                .Where(p => p.VoidedUtc >= startUtc && p.VoidedUtc < endUtc
                    && !voided.Contains(p.Id)), ct),
            // Advances given to suppliers and employees (a customer's is posted by its receipt), and the applications not made on a sale.
            Advances = await data.ListAsync<Advance>(data.Query<Advance>()
                .Where(x => x.Party != AdvanceParty.Customer && x.OccurredUtc >= startUtc && x.OccurredUtc < endUtc
                    && !posted.Contains(x.Id)), ct),
            AdvanceApplications = await data.ListAsync<AdvanceApplication>(data.Query<AdvanceApplication>()
                .Where(x => x.Use != AdvanceUse.Sale && x.OccurredUtc >= startUtc
                    && x.OccurredUtc < endUtc && !posted.Contains(x.Id)), ct),
            // Loyalty points granted or adjusted; redeemed points are left out.
            LoyaltyMovements = await data.ListAsync<LoyaltyMovement>(data.Query<LoyaltyMovement>()
                .Where(m => m.Kind != LoyaltyMovementKind.Redeem && m.OccurredUtc >= startUtc
                    && m.OccurredUtc < endUtc && !posted.Contains(m.Id)), ct),
            TreasuryDocuments = await data.ListAsync<TreasuryDocument>(data.Query<TreasuryDocument>()
                .Where(d => d.OccurredUtc >= startUtc && d.OccurredUtc < endUtc && !posted.Contains(d.Id)), ct),
            VoidedTreasuryDocuments = await data.ListAsync<TreasuryDocument>(data.Query<TreasuryDocument>()
                .Where(d => d.VoidedUtc >= startUtc && d.VoidedUtc < endUtc
                    && !voided.Contains(d.Id)), ct)
        };

        // With nothing pending, the sweep returns without posting or saving.
        if (batch.IsEmpty)
            return;

        await PostAsync(batch, ct);
        // Nothing is persisted until this call. If posting or saving fails, or the token is
        // cancelled first, the journal is left without these entries, and the next sweep of the
        // range finds the same documents again.
        await uow.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The batch of the stock documents a transaction staged (by <see cref="StockKey"/>): their movements of the
    /// kinds the stock entries are built from, read inside that transaction just before it commits.
    /// </summary>
    public async Task<LedgerBatch> StockBatchAsync(IReadOnlyCollection<Guid> keys, CancellationToken ct) => new()
    {
        StockMovements = await data.ListAsync(data.Query<StockMovement>()
            .Where(m => keys.Contains(m.DocumentId ?? m.Id) && StockTypes.Contains(m.Type)), ct),
    };

    /// <summary>
    /// The stock movements of a range whose document has no entry yet, of the kinds the stock
    /// entries are built from.
    /// </summary>
    private Task<List<StockMovement>> PendingStockAsync(DateTime startUtc, DateTime endUtc, CancellationToken ct)
    {
        var posted = data.Query<JournalEntry>().Where(e => e.Sequence == 0).Select(e => e.SourceId);
        return data.ListAsync(data.Query<StockMovement>()
            .Where(m => m.OccurredUtc >= startUtc && m.OccurredUtc < endUtc && StockTypes.Contains(m.Type)
                && !posted.Contains(m.DocumentId ?? m.Id)), ct);
    }
}
