using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

// Out of the build: members that stand twice in ReportService; the copy built is named beside each.
public sealed partial class ReportService
{

    // Built: DashboardAsync in ReportService.4.cs, on Contracts' DashboardDto (today's total, documents, average ticket, returns, open sessions, top products, hours, last week); this one builds a (today, week, month, trend) shape DashboardDto lacks.
    public async Task<DashboardDto> DashboardAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("reports.view");
        var business = await reference.BusinessAsync(ct);
        var tz = business.TimeZoneId;
        var now = DateOnly.FromDateTime(clock.ToLocal(clock.UtcNow, tz));

        var today = await SummaryAsync(now, now, tz, ct);
        // The week covers today and the six days before it, and the month runs from the 1st to
        // today.
        var week = await SummaryAsync(now.AddDays(-6), now, tz, ct);
        var month = await SummaryAsync(new DateOnly(now.Year, now.Month, 1), now, tz, ct);
        var daily = await RowsAsync(now.AddDays(-6), now, tz, ct);
        // The trend always has seven entries, oldest first. A day without sales still gets a row
        // built from no sales.
        var trend = Enumerable.Range(0, 7).Select(i => now.AddDays(-6 + i))
            .Select(d => ToRow(d.ToString("yyyy-MM-dd"), d.ToString("ddd d MMM"),
                daily.Where(r => DateOnly.FromDateTime(clock.ToLocal(r.IssuedUtc, tz)) == d))).ToList();

        return new DashboardDto(today, week, month, trend);
    }
}
