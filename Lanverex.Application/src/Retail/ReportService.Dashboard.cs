/*
 * Builds today's branch-scoped dashboard in business local time, adding top products, an hourly
 * series, open cash sessions and a net total for the same span last week.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Sales;
using Lanverex.Reporting;

namespace Lanverex.Application.Retail;

public sealed partial class ReportService
{
    /// <summary>Dashboard summary for the actor's branch scope.</summary>
    public async Task<DashboardDto> DashboardAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("reports.view");
        var scope = await _scope.ForAsync(actor, ct);
        var business = await _business.BusinessAsync(ct);
        // Local conversion makes "today" begin at the business's midnight, not UTC's.
        var today = DateOnly.FromDateTime(_clock.ToLocal(_clock.UtcNow, business.TimeZoneId));
        var sales = await SalesInRangeAsync(today, today, business.TimeZoneId, scope, ct);
        var invoices = sales.Count(s => s.Kind == SaleKind.Sale);
        // Sign makes returns reduce the net.
        var total = sales.Sum(s => s.Sign * s.Total);
        var top = (await SalesAsync(actor, today, today, SalesGrouping.Product, ct)).Rows.Take(5).ToList();
        var series = (await SalesAsync(actor, today, today, SalesGrouping.Hour, ct)).Rows;
        var myPos = await _data.CountAsync(
            scope.Of(_data.Query<CashSession>().Where(s => s.Status == CashSessionStatus.Open)), ct);
        var myPositions = myPos;
        var lastWeekStart = _clock.LocalToUtc(today.AddDays(-7).ToDateTime(TimeOnly.MinValue), business.TimeZoneId);
        // Last week's window runs from local midnight seven days ago to exactly seven days before
        // now, matching today's elapsed span.
        var lastWeekNow = _clock.UtcNow.AddDays(-7);
        // Direction here comes from Kind: Sale adds, any other kind subtracts.
        var per = await _data.ListAsync(scope.Of(_data.ReadOnly<Sale>().Where(s => s.IssuedUtc >= lastWeekStart && s.IssuedUtc < lastWeekNow))
            .Select(s => new { s.Kind, s.Total }), ct);
        // Average ticket uses Sale totals only, e.g. 100 over 3 invoices rounds to 33; no invoices
        // gives 0.
        return new DashboardDto(total, invoices,
            invoices == 0 ? 0m : Math.Round(sales.Where(s => s.Kind == SaleKind.Sale).Sum(s => s.Total) / invoices),
            sales.Where(s => s.Kind == SaleKind.Return).Sum(s => s.Total),
            myPositions, top, series, per.Sum(s => (s.Kind == SaleKind.Sale ? 1m : -1m) * s.Total));
    }
}
