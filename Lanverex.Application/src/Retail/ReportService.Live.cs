/*
 * Builds a live dashboard for the current business day in the business profile's time zone.
 * LiveAsync checks the reports.view permission and resolves a site filter. It loads today's sales
 * and compares them with yesterday up to the same instant. It reuses SalesAsync for product and
 * hourly rows, groups today's payments by method, and counts open cash sessions within the same
 * scope.
 */
using Microsoft.Extensions.Logging;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class ReportService
{
    public async Task<LiveDashboardDto> LiveAsync(Actor actor, CancellationToken ct, SalesScope? scope = null)
    {
        actor.Require("reports.view");
        var siteFilter = await siteAccess.ForSalesAsync(actor, scope, ct);
        var profile = await business.BusinessAsync(ct);
        var zoneId = profile.TimeZoneId;
        var nowUtc = clock.UtcNow;
        // Today is the local date, not the UTC one: in a UTC+2 zone, 23:30 UTC gives the next
        // calendar day.
        var today = DateOnly.FromDateTime(clock.ToLocal(nowUtc, zoneId));

        var sales = await SalesInRangeAsync(today, today, zoneId, siteFilter, ct, scope);
        // The yesterday window runs from yesterday's local midnight to exactly 24 hours before
        // now, so it covers the same elapsed part of the day as today's figures.
        var yesterdayStart = clock.LocalToUtc(today.AddDays(-1).ToDateTime(TimeOnly.MinValue), zoneId);
        var sameTimeYesterday = nowUtc.AddDays(-1);
        var yesterdayByKind = await data.ListAsync(
            Scoped(data.ReadOnly<Sale>()
                .Where(s => s.IssuedUtc >= yesterdayStart && s.IssuedUtc < sameTimeYesterday),
                siteFilter, scope)
                .Select(s => new { s.Kind, s.Total }), ct);

        var saleCount = sales.Count(s => s.Kind == SaleKind.Sale);
        var byPayment = await SalesAsync(actor, today, today, SalesGrouping.Product, ct, scope);
        var recentPayments = byPayment.Rows.Take(8).ToList();
        var bySite = await SalesAsync(actor, today, today, SalesGrouping.Hour, ct, scope);
        var sitesForMap = bySite.Rows;
        // Each payment is keyed by its method name, falling back to the enum name. The count is
        // distinct sales per method, and Sign makes returns subtract from the total. Only the
        // count and total columns are filled.
        var siteRollup = sales
            .SelectMany(s => s.Payments.Select(p => new { Sale = s, Payment = p }))
            .GroupBy(x => x.Payment.MethodName ?? x.Payment.Method.ToString())
            .Select(g => new SalesReportRow(
                g.Key,
                g.Key,
                g.Select(x => x.Sale.Id).Distinct().Count(),
                0m,
                0m,
                0m,
                0m,
                0m,
                g.Sum(x => x.Sale.Sign * x.Payment.Amount)))
            .OrderByDescending(r => r.Total)
            .ToList();
        var recent = sales.OrderByDescending(s => s.IssuedUtc).Take(8)
            .Select(s => new RecentSaleDto(s.IssuedUtc, s.Number, s.UserName, s.Total, s.Kind == SaleKind.Return))
            .ToList();

        var openSessionQuery = siteFilter.Of(data.Query<CashSession>().Where(s => s.Status == CashSessionStatus.Open));
        // The register and branch in scope narrow the open sessions beyond the site filter.
        if (scope?.RegisterId is { } onlyRegister)
            openSessionQuery = openSessionQuery.Where(s => s.RegisterId == onlyRegister);
        if (scope?.BranchId is { } onlyBranch)
            openSessionQuery = openSessionQuery.Where(s => s.BranchId == onlyBranch);

        // The average ticket excludes returns and uses decimal.Round's default to-even rounding:
        // totals 10 and 15 give 12.5, which rounds to 12. Yesterday's net treats every non-Sale
        // kind as negative.
        return new LiveDashboardDto(
            nowUtc,
            sales.Sum(s => s.Sign * s.Total),
            saleCount,
            saleCount == 0 ? 0 : decimal.Round(sales.Where(s => s.Kind == SaleKind.Sale).Sum(s => s.Total) / saleCount, 0),
            sales.Where(s => s.Kind == SaleKind.Return).Sum(s => s.Total),
            yesterdayByKind.Sum(s => (s.Kind == SaleKind.Sale ? 1 : -1) * s.Total),
            yesterdayByKind.Count(s => s.Kind == SaleKind.Sale),
            sales.Sum(s => s.Sign * s.Tip),
            await data.CountAsync(openSessionQuery, ct),
            sitesForMap,
            recentPayments,
            siteRollup,
            recent);
    }
}
