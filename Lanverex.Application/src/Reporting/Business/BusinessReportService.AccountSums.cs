/*
 * Totals journal lines per account up to a closing date, splitting each total into an opening
 * balance before a start date and the debits and credits from that date on, optionally limited to
 * accounts starting with a prefix.
 */
using Microsoft.Extensions.Options;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Accounting;
using Lanverex.Application.Reporting;
using Lanverex.Application.Setup;
using Lanverex.Countries;
using Lanverex.Domain.Accounting;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService
{
    private async Task<List<AccountSum>> GroupAccount(DateOnly to, DateOnly from, bool withoutYearClose, Ctx c,
        string? prefix, CancellationToken ct)
    {
        var entries = data.Query<JournalEntry>().Where(e => e.Date <= to);
        // Leaving out year-close entries keeps their postings out of both the opening balance and
        // the period sums.
        if (withoutYearClose) entries = entries.Where(e => e.Source != LedgerSource.YearClose); // strip the closing
        var lines = LinesOf(c);
        if (prefix is not null) lines = AccountStartsWith(lines, prefix);
        // Each line is joined to its entry's date. For example, a line dated before from with
        // debit 100 and credit 40 adds 60 to Opening and nothing to Debit or Credit, while a line
        // dated on from counts in the period.
        var rows = await data.ListAsync(
            lines.Join(entries, l => l.EntryId, e => e.Id, (l, e) => new
            {
                e.Date,
                l.Account,
                l.Debit,
                l.Credit
            })
                 .GroupBy(x => x.Account)
                 .Select(g => new
                 {
                     Account = g.Key,
                     Opening = g.Sum(x => x.Date < from ? x.Debit - x.Credit : 0),
                     Debit = g.Sum(x => x.Date >= from ? x.Debit : 0),
                     Credit = g.Sum(x => x.Date >= from ? x.Credit : 0)
                 }),
            ct);
        return rows.Select(x => new AccountSum(x.Account, x.Opening, x.Debit, x.Credit)).ToList();
    }
}
