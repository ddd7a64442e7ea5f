/*
 * Builds the payment-method sales report and provides the date-range, scope and row-summing
 * helpers used by the other report parts. SalesInRange turns a local date range into a UTC window
 * and hands it to Scoped for the site and optional register, seller and branch filters.
 * SalesInRangeAsync runs that query against the store's source. ByPaymentMethodAsync groups the
 * loaded sales' payments, and ToRow sums Row records into signed report rows.
 */
namespace Lanverex.Application.Retail;

using System.Linq.Expressions;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Sales;

/// <summary>Part of <see cref="ReportService"/>: the method-of-payment breakdown and the shared range/row helpers.</summary>
public sealed partial class ReportService
{
    private async Task<SalesReportDto> ByPaymentMethodAsync(DateOnly from, DateOnly to, string tz, SiteFilter site, CancellationToken ct, SalesScope? scope)
    {
        var sales = await SalesInRangeAsync(from, to, tz, site, ct, scope);

        // Each payment is paired with its sale, so a sale paid partly in cash and partly by
        // another method is counted in both rows' Documents. Every non-cash method gets the card
        // label. Totals are signed by Sale.Sign, so a sale with Sign -1 subtracts its payments.
        var rows = sales
            .SelectMany(s => s.Payments.Select(p => new { s, p }))
            .GroupBy(x => x.p.Method)
            .Select(g => new SalesReportRow(
                Key: g.Key.ToString(), Label: g.Key == PaymentMethod.Cash ? "Efectivo" : "Tarjeta",
                Documents: g.Select(x => x.s.Id).Distinct().Count(),
                Quantity: 0m, Gross: 0m, Discount: 0m, Base: 0m, Tax: 0m,
                Total: g.Sum(x => x.s.Sign * x.p.Amount)))
            .OrderByDescending(r => r.Total)
            .ToList();

        // The Documents total is the number of sales loaded, which can be less than the sum of the
        // rows when a sale appears in several rows. The Total is the sum of the row totals.
        var totals = new SalesReportRow("total", "Total", sales.Count,
            0m, 0m, 0m, 0m, 0m, rows.Sum(r => r.Total));

        return new SalesReportDto(from, to, SalesGrouping.PaymentMethod, rows, totals);
    }

    // ---------------- shared ----------------

    private async Task<List<Sale>> SalesInRangeAsync(DateOnly from, DateOnly to, string tz, SiteFilter site, CancellationToken ct, SalesScope? scope = null)
        => await store.ListAsync(SalesInRange(from, to, tz, site, store.ReadOnlySplit<Sale>(), scope), ct);

    /// <summary>
    /// Composes the scope (range+site+register/seller/branch) as one query over the given source.
    /// </summary>
    private IQueryable<Sale> SalesInRange(DateOnly from, DateOnly to, string tz, SiteFilter site, IQueryable<Sale> source, SalesScope? scope = null)
    {
        // A reversed range is swapped rather than rejected.
        if (to < from) (from, to) = (to, from);
        var start = clock.LocalToUtc(from.ToDateTime(TimeOnly.MinValue), tz);
        // The end is local midnight after the last day, used as an exclusive bound. A one-day
        // range therefore covers that whole local day.
        var end = clock.LocalToUtc(to.AddDays(1).ToDateTime(TimeOnly.MinValue), tz);

        IQueryable<Sale> query = source
            .Where(s => s.IssuedUtc >= start && s.IssuedUtc < end);

        return Scoped(query, site, scope);
    }

    private IQueryable<Sale> Scoped(IQueryable<Sale> query, SiteFilter site, SalesScope? scope)
    {
        // The site filter is applied before the early return, so it holds even without a scope.
        query = site.Of(query);

        if (scope is null || scope.IsAll) return query;
        // Each set identifier adds another filter, so all of them must match.
        if (scope.RegisterId is { } r) query = query.Where(s => s.RegisterId == r);
        if (scope.SellerId is { } c) query = query.Where(s => s.SellerId == c);
        if (scope.BranchId is { } b) query = query.Where(s => s.BranchId == b);
        return query;
    }

    private sealed record Row(Guid SaleId, int Sign, DateTime IssuedUtc, string Cashier,
        Guid ProductId, string ProductCode, string ProductName, Guid? CategoryId,
        decimal Quantity, decimal Gross, decimal Discount, decimal Base, decimal Tax, decimal Total);

    private static SalesReportRow ToRow(string key, string label, IEnumerable<Row> rows)
    {
        // The list is materialised once so that the seven aggregates below don't enumerate the
        // source seven times.
        var list = rows as IList<Row> ?? rows.ToList();
        return new SalesReportRow(
            Key: key, Label: label,
            Documents: list.Select(r => r.SaleId).Distinct().Count(),
            Quantity: list.Sum(r => r.Sign * r.Quantity),
            Gross: list.Sum(r => r.Sign * r.Gross),
            Discount: list.Sum(r => r.Sign * r.Discount),
            Base: list.Sum(r => r.Sign * r.Base),
            Tax: list.Sum(r => r.Sign * r.Tax),
            Total: list.Sum(r => r.Sign * r.Total));
    }
}
