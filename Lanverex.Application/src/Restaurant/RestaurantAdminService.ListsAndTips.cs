/*
 * Lists active kitchen stations and dining tables and builds a per-waiter tip report. Both lists
 * skip soft-deleted rows and map through ToDto. The report needs the "reports.view" permission,
 * turns the dates into a window via RangeAsync, then groups the sales by waiter.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Restaurant;

public sealed partial class RestaurantAdminService
{
    public async Task<IReadOnlyList<StationDto>> ListStationsAsync(CancellationToken ct)
    {
        // Rows with the same SortOrder are ordered by Name.
        var rows = await db.ListAsync(
            db.Query<KitchenStation>().Where(s => s.DeletedUtc == null).OrderBy(s => s.SortOrder).ThenBy(s => s.Name), ct);
        return rows.Select(ToDto).ToList();
    }

    public async Task<IReadOnlyList<TableDto>> ListTablesAsync(CancellationToken ct)
    {
        var rows = await db.ListAsync(
            db.Query<DiningTable>().Where(t => t.DeletedUtc == null).OrderBy(t => t.Name), ct);
        return rows.Select(ToDto).ToList();
    }

    public async Task<TipReportDto> GetTipReportAsync(Actor actor, DateOnly from, DateOnly to, CancellationToken ct)
    {
        actor.Require("reports.view");
        var (start, end) = await RangeAsync(from, to, ct);
        // Keeps only sales of kind Sale that have a waiter or a positive tip, issued in the window
        // with its end excluded.
        var sales = await db.ListAsync(
            db.Query<Sale>().Where(s => s.IssuedUtc >= start && s.IssuedUtc < end && s.Kind == SaleKind.Sale
                                     && (s.WaiterId != null || s.Tip > 0m)),
            ct);

        // Sales without a waiter share one group under a null key; each group takes the name from
        // its first sale, or an empty string if that name is null.
        var rows = sales.GroupBy(s => s.WaiterId)
            .Select(g => new TipRowDto(g.Key, g.First().WaiterName ?? "", g.Count(), g.Sum(s => s.Total), g.Sum(s => s.Tip)))
            .OrderByDescending(r => r.Tips).ToList();

        var total = rows.Sum(r => r.Tips);
        var tipped = rows.Count(r => r.Tips > 0m);
        // Average tip is total tips over rows with tips, rounded to whole units, so 25 over 2 rows
        // gives 12.5 and rounds to 13; zero such rows gives 0.
        return new TipReportDto(from, to, rows, total, rows.Sum(r => r.Sales),
            tipped == 0 ? 0m : decimal.Round(total / tipped, 0, MidpointRounding.AwayFromZero));
    }
}
