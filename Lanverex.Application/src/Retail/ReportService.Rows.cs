/*
 * Turns sales issued between two local dates, filtered by site and optional scope, into flat
 * per-line report rows ordered by sale and then line number.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class ReportService
{
    private async Task<List<Row>> RowsAsync(
        DateOnly from, DateOnly to, string tz, SiteFilter site, CancellationToken ct, SalesScope? scope = null)
    {
        // Reversed bounds are swapped, so 5 to 1 March reads as 1 to 5 March.
        if (to < from) (from, to) = (to, from);
        var start = _clock.LocalToUtc(from.ToDateTime(TimeOnly.MinValue), tz);
        // The exclusive end is midnight after the last day, so that whole local date counts.
        var end = _clock.LocalToUtc(to.AddDays(1).ToDateTime(TimeOnly.MinValue), tz);
        var rows = await _store.ListAsync(Scoped(_store.ReadOnly<Sale>()
                    .Where(s => s.IssuedUtc >= start && s.IssuedUtc < end),
                site, scope)
            .SelectMany(s => s.Lines, (s, l) => new
            {
                s.Id, s.Kind, s.IssuedUtc, s.UserName, l.LineNo, l.ProductId, l.ProductCode, l.ProductName, l.CategoryId, l.Quantity,
                l.Factor, l.Gross, l.Discount, l.Base, l.Tax, l.Total
            })
            .OrderBy(x => x.Id).ThenBy(x => x.LineNo), ct);
        // Every kind other than Sale gets sign -1, and quantity is scaled by the line factor, so 3
        // with factor 6 gives 18.
        return rows.Select(x => new Row(
            x.Id, x.Kind == SaleKind.Sale ? 1 : -1, x.IssuedUtc, x.UserName,
            x.ProductId, x.ProductCode, x.ProductName, x.CategoryId, x.Quantity * x.Factor,
            x.Gross, x.Discount, x.Base, x.Tax, x.Total)).ToList();
    }
}
