using Lanverex.Application.Abstractions;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>Read-only KPIs: daily summary, sales by method, sales by product.
/// All date range filters operate on UTC derived from the country's local boundaries.</summary>
public sealed partial class ReportService
{
    // ===== Purchases report =====

    /// <summary>Purchase entries within the country-local range, with the returns in the
    /// same range paired with their source entries. Returns the raw lists.</summary>
    public async Task<(List<PurchaseEntry> Entries, List<(PurchaseReturn R, PurchaseEntry Src)> Returns)>
        PurchasesAsync(DateOnly from, DateOnly to, string tz, Guid? supplierId,
                       SiteFilter? site, bool? electronic, CancellationToken ct)
    {
        if (to < from) (from, to) = (to, from);
        var start = _clock.LocalToUtc(from.ToDateTime(TimeOnly.MinValue), tz);
        // Exclusive end at local midnight after the last day, so from = to covers one whole local
        // day.
        var end   = _clock.LocalToUtc(to.AddDays(1).ToDateTime(TimeOnly.MinValue), tz);

        IQueryable<PurchaseEntry> ent = _store.Query<PurchaseEntry>()
            .Where(p => p.OccurredUtc >= start && p.OccurredUtc < end);
        IQueryable<PurchaseReturn> ret = _store.Query<PurchaseReturn>()
            .Where(r => r.OccurredUtc >= start && r.OccurredUtc < end);
        if (supplierId.HasValue)
        {
            var sid = supplierId.Value;
            ent = ent.Where(p => p.SupplierId == sid);
            ret = ret.Where(r => r.SupplierId == sid);
        }
        if (site is not null)
        {
            ent = site.Of(ent);
            ret = site.Of(ret);
        }

        var entries = await _store.ListAsync(ent, ct);
        var rets    = await _store.ListAsync(ret, ct);

        // Load the source entries of the returns (small per-range volume).
        var sourceIds = rets.Where(r => r.PurchaseEntryId is not null)
                            .Select(r => r.PurchaseEntryId!.Value).Distinct().ToList();
        // Source entries are loaded without the date, supplier or site filters, so a return can
        // pair with an entry outside the range.
        var bySource = (await _store.ListAsync(
                _store.Query<PurchaseEntry>().Where(p => sourceIds.Contains(p.Id)), ct))
            .ToDictionary(p => p.Id);
        // Src stays null when a return has no source id or that entry is missing; the ! only
        // silences the nullable warning.
        var pairs = rets.Select(r => (R: r, Src: (r.PurchaseEntryId is { } srcId ? bySource.GetValueOrDefault(srcId) : null)!))
                        .ToList();

        if (electronic.HasValue)
        {
            var e = electronic.Value;
            entries = entries.Where(p => !p.PosTicket == e).ToList();
            // A return's electronic flag comes from its source entry, so returns with no source
            // are dropped whenever the filter is set.
            pairs   = pairs.Where(p => p.Src is { } s && !s.PosTicket == e).ToList();
        }

        return (entries, pairs);
    }
}
