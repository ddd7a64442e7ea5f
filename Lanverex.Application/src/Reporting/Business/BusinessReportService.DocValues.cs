/*
 * Per source document, sums the debit-minus-credit of journal lines passing AccountStartsWith for
 * the prefix, both up to the cutoff date and in total, and returns one DocValue for each.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Accounting;
using Lanverex.Application.Reporting;
using Lanverex.Domain.Accounting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
namespace Lanverex.Application.Reporting.Business;
public sealed partial class BusinessReportService
{
private async Task<List<DocValue>> DocsWithValueAsync(System.DateOnly cutoff, bool credit, string prefix, CancellationToken ct)
{
// For credit accounts the sign flips, so a line with debit 0 and credit 100 (Amount -100) is
// reported as 100.
var sign = credit ? -1m : 1m;
// Each group keeps the earliest voucher and date and the greatest party name among its lines.
var groups = await data.ListAsync(
AccountStartsWith(data.Query<JournalLine>(), prefix)
.Join(data.Query<JournalEntry>(), l => l.EntryId, e => e.Id, (l, e) => new
{
e.SourceId,
e.Source,
e.Voucher,
e.Date,
l.ThirdPartyName,
Amount = l.Debit - l.Credit,
})
.GroupBy(x => x.SourceId)
.Select(x => new
{
Key = x.Key,
Source = x.Min(e => (int)e.Source),
Voucher = x.Min(e => e.Voucher),
Date = x.Min(e => e.Date),
Party = x.Max(e => e.ThirdPartyName),
ToCutoff = x.Sum(e => e.Date <= cutoff ? e.Amount : 0m),
All = x.Sum(e => e.Amount),
}),
ct);
// A null voucher becomes an empty string.
return groups
.Select(a => new DocValue(a.Key, a.Voucher ?? "", ChartOfAccountsService.SourceName((LedgerSource)a.Source), a.Date, a.Party!, sign * a.ToCutoff, sign * a.All))
.ToList();
}
}
