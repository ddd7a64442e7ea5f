/*
 * Builds the accounting export workbook for a local date range, picking sales, purchases, purchase
 * returns, cash sessions and journal entries, then turning them into sheets that share one filter
 * caption. The ledger is posted for the UTC window before anything is read. A document belongs to
 * the export when its primary journal entry falls in the range, or when it has no primary entry
 * and its own timestamp falls in the window. An optional flag narrows the export to electronic or
 * POS documents, and the flattened journal lines feed the tax, journal and trial balance sheets
 * and the summary totals.
 */
using Lanverex.Application.Accounting;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using Lanverex.Reporting;

namespace Lanverex.Application.Retail;

public sealed partial class AccountingExportService
{
    /// <summary>
    /// The electronic flag has three states: null exports every document, true keeps only
    /// electronic ones and false keeps only POS ones.
    /// </summary>
    private async Task<Book> BuildAsync(Actor actor, DateOnly from, DateOnly to, CancellationToken ct,
        bool? electronic = null)
    {
        actor.Require("reports.view");
        if (to < from) (from, to) = (to, from);       // el asistente admite los extremos al revés
        // The difference counts days after from, so a single-day range gives 0, and the export is
        // refused once that difference reaches MaxDays.
        if (to.DayNumber - from.DayNumber >= MaxDays)
            throw new AppException(AppErrorKind.Validation, "accounting.range", "Exporte como máximo un año a la vez.");
        var business = await reference.BusinessAsync(ct);
        var tz = business.TimeZoneId;
        var codes = PostingRules.Accounts(business.AccountingAccounts);
        var start = clock.LocalToUtc(from.ToDateTime(TimeOnly.MinValue), tz);
        // The end bound is the local midnight after to, so it is exclusive and the last day is
        // counted in full.
        var end = clock.LocalToUtc(to.AddDays(1).ToDateTime(TimeOnly.MinValue), tz);

        // El cierre de mes debe estar cargado antes de leer el asiento.
        await ledger.PostAsync(start, end, ct);

        // «Asiento» ya cruza el rango por sus dos fechas; aquí se añaden las anulaciones
        // contabilizadas durante el rango aunque su venta y su cierre sean de otro proceso,
        // para poder desagregarlas en las filas.

        var postedIn = data.Query<JournalEntry>()
            .Where(e => e.Sequence == 0 && e.Date >= @from && e.Date <= @to);
        // Entries with Sequence 0 act as each source's primary posting, and posted holds them
        // whatever their date.
        var posted = data.Query<JournalEntry>().Where(e => e.Sequence == 0);

        var saleQuery = data.Query<Sale>();
        // A sale whose primary entry is dated outside the range is left out even when it was
        // issued inside the window, because its accounting date takes precedence.
        saleQuery = saleQuery.Where(s => postedIn.Any(e => e.SourceId == s.Id)
                                         || (s.IssuedUtc >= start && s.IssuedUtc < end && !posted.Any(e => e.SourceId == s.Id)));

        var allSales = await data.ListAsync(saleQuery, ct);
        var sales = allSales.OrderBy(s => s.IssuedUtc).ToList();

        var purchaseQuery = data.Query<PurchaseEntry>();
        purchaseQuery = purchaseQuery.Where(p => postedIn.Any(e => e.SourceId == p.Id)
                                                 || (p.OccurredUtc >= start && p.OccurredUtc < end && !posted.Any(e => e.SourceId == p.Id)));
        var purchases = (await data.ListAsync(purchaseQuery, ct)).OrderBy(p => p.OccurredUtc).ToList();

        var returnQuery = data.Query<PurchaseReturn>();
        returnQuery = returnQuery.Where(r => postedIn.Any(e => e.SourceId == r.Id)
                                             || (r.OccurredUtc >= start && r.OccurredUtc < end && !posted.Any(e => e.SourceId == r.Id)));
        var returns = (await data.ListAsync(returnQuery, ct)).OrderBy(r => r.OccurredUtc).ToList();

        // Sessions are picked by closing time, so a session that is still open never appears.
        var sessions = (await data.ListAsync(data.Query<CashSession>().Where(s => s.ClosedUtc != null
            && s.ClosedUtc >= (DateTime?)start && s.ClosedUtc < (DateTime?)end), ct)).OrderBy(s => s.ClosedUtc).ToList();
        // ToDictionary throws on a repeated key, so register ids and, below, account codes must be
        // unique.
        var registerNames = (await data.ListAsync(data.Query<CashRegister>(), ct))
            .ToDictionary(r => r.Id, r => r.Name);

        // Entries are filtered by accounting date with inclusive bounds rather than by the UTC
        // window used for documents.
        var entries = (await data.ListAsync(data.Query<JournalEntry>().Where(e => e.Date >= from && e.Date <= to), ct))
            .OrderBy(e => e.Date).ThenBy(e => e.PostedUtc).ToList();

        if (electronic is { } only)
        {
            sales = sales.Where(s => (s.FiscalStatus == FiscalStatus.Electronic) == only).ToList();
            // PosTicket is negated, so true keeps non-POS purchases and false keeps POS tickets.
            purchases = purchases.Where(p => !p.PosTicket == only).ToList();
            returns = await EnrichReturnsAsync(returns, only, ct);
            entries = await EnrichSelectionAsync(entries, only, ct);
        }

        // If a source has several primary entries, the first one in date order supplies its
        // accounting date.
        var accountingDates = entries.Where(e => e.Sequence == 0).GroupBy(e => e.SourceId)
            .ToDictionary(g => g.Key, g => g.First().Date);

        var lines = entries.SelectMany(e => e.Lines.OrderBy(l => l.LineNo).Select(l =>
            new JournalLine(e.Date, e.Voucher, l.Account, l.ThirdPartyId, l.ThirdPartyName, l.Detail, l.Debit, l.Credit)))
            .ToList();

        var accounts = (await data.ListAsync(data.Query<LedgerAccount>(), ct))
            .ToDictionary(a => a.Code, a => a.Name);

        DateTime Local(DateTime utc) => clock.ToLocal(utc, tz);
        DateOnly AccountingDate(Guid id, DateTime utc)
            => accountingDates.TryGetValue(id, out var kept) ? kept : DateOnly.FromDateTime(Local(utc));

        var all = new List<ExportRequest>
        {
            SalesSheet(sales, Local, AccountingDate),
            PurchasesSheet(purchases, Local, AccountingDate),
            PurchaseReturnsSheet(returns, Local, AccountingDate),
            TaxSheet(sales, lines, codes),
            CashSheet(sessions, registerNames, Local),
            JournalSheet(lines, accounts),
            TrialBalanceSheet(lines, accounts)
        };
        // The note sheet is added only when OtherDateSheet returns something for these documents.
        if (OtherDateSheet(sales, purchases, returns, Local, AccountingDate) is { } note)
            all.Add(note);

        string[] filters = electronic is { } origin
            ? [$"Del {@from:dd/MM/yyyy} al {to:dd/MM/yyyy}", origin ? "Solo documentos electrónicos" : "Solo documentos POS"]
            : [$"Del {@from:dd/MM/yyyy} al {to:dd/MM/yyyy}"];

        // The same range caption, plus the origin line when a filter is set, is stamped on every
        // sheet, including the optional note.
        all = all.Select(sheet => sheet with { Filters = filters }).ToList();

        // Debit and credit totals are summed from the same lines the journal and trial balance
        // sheets use.
        var summary = new AccountingExportSummary(sales.Count, purchases.Count, sessions.Count, lines.Count,
            lines.Sum(l => l.Debit), lines.Sum(l => l.Credit), false);
        return new Book(all, summary, lines);
    }
}
