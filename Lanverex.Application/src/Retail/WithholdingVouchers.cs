using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Common;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>
/// Constancia de retención IVA lifecycle: the per-cycle tally of the
/// purchase's own retentions.
/// </summary>
/// <remarks>Methodology anchor: <c>wiki/methodologies/retenciones-iva.md</c>
/// (a retention materializes one constancia per rate within ITS cycle).
/// Currently VE-only, so the service no-ops for any other country.</remarks>
internal static class WithholdingVouchers
{
    /// <summary>True when the active country exposes constancia kinds —
    /// today only VE. A no-op everywhere else.</summary>
    public static bool Applies => CountryFormat.Current.Code == "VE";

    /// <summary>The constancia kind that materializes each country retention
    /// kind — the single classification point.
    /// <see langword="null" /> for a kind with no constancia.</summary>
    public static WithholdingVoucherKind? KindOf(int retentionKind) =>
        retentionKind switch
        {
            (int)RetentionKind.Source => WithholdingVoucherKind.IncomeTax,
            (int)RetentionKind.Vat => WithholdingVoucherKind.Vat,
            _ => null
        };

    /// <summary>
    /// Syncs this purchase's constancias with its <see cref="PurchaseRetention"/>
    /// rows. The voucher set is built per KIND PRESENT, from the purchase's own
    /// retentions (VAT, 75% and 100% alike, and ISLR):
    /// existing vouchers of a kind get this cycle's total amount, and a kind
    /// present in the cycle but without a voucher yet gets a fresh one with the
    /// next number from its kind's counter. Idempotent; the
    /// caller flushes.
    /// </summary>
    public static async Task SyncAsync(
        IDataStore data, PurchaseEntry purchase, DateOnly today, DateTime nowUtc,
        Guid userId, CancellationToken ct)
    {
        if (!Applies) return;

        // Retentions whose kind has no constancia are dropped, and amounts of one kind are summed.
        // For example, two VAT rows of 10 and 5 give one Vat entry of 15.
        var byKind = purchase.Retentions
            .Select(r => (Kind: KindOf(r.Kind), r.Amount))
            .Where(x => x.Kind.HasValue)
            .GroupBy(x => x.Kind!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        // This list is read before any voucher is added in this call.
        var existing = await data.ListAsync(
            data.Query<WithholdingVoucher>().Where(v => v.PurchaseEntryId == purchase.Id), ct);
        // A voucher whose kind has no retentions left is set to zero rather than removed.
        foreach (var voucher in existing)
            voucher.UpdateAmount(byKind.GetValueOrDefault(voucher.Kind));

        foreach (var (kind, amount) in byKind)
        {
            // A kind that already has a voucher is skipped, so a rerun never adds a second
            // voucher. A zero or negative total draws no number.
            if (amount <= 0 || existing.Any(v => v.Kind == kind)) continue;

            var counter = await data.FirstOrDefaultAsync(
                data.Query<WithholdingVoucherCounter>().Where(c => (int)c.Kind == (int)kind), ct);
            if (counter is null)
            {
                counter = new WithholdingVoucherCounter(kind);
                data.Add(counter);
            }
            else
            {
                // The lock is taken before Take, so the number is drawn under it.
                await data.LockAsync(counter, ct);
            }

            data.Add(new WithholdingVoucher(
                kind, counter.Take(), today, purchase.Id, amount,
                nowUtc, userId));
        }
    }
}
