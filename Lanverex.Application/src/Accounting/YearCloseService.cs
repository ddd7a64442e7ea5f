using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Auditing;

namespace Lanverex.Application.Accounting;

/// <summary>
/// Yearly close: zeroes the P&amp;L accounts (4 income, 5 expenses, 6 &amp; 7 costs) into
/// the result account of the year and marks the year's ledger read-only;
/// reverse reopens it by posting the mirrored entry, so every entry stays reversible
/// through reverse-of-reverse. Closes are identified by a deterministic SourceId derived
/// from the year, and a year reopens only while no later year is closed.
/// </summary>
public sealed class YearCloseService(
    IDataStore data,
    IUnitOfWork uow,
    IAuditLog audit,
    IClock clock,
    ReferenceData reference,
    LedgerService ledger)
{
    /// <summary>
    /// Result accounts of the year (3605 profit, 3610 loss).
    /// </summary>
    public const string ProfitAccount = "360505";

    public const string LossAccount = "361005";

    /// <summary>
    /// The year fills the last 12 digits, so 2024 gives c1e00000-0000-0000-0000-000000002024.
    /// ValidYearAsync keeps the year between 2000 and the current year.
    /// </summary>
    public static Guid KeyOf(int year) => new($"c1e00000-0000-0000-0000-{year:D12}");

    public async Task<YearCloseDto> GetAsync(Actor actor, int year, CancellationToken ct = default)
    {
        actor.Require("reports.view");
        await ValidYearAsync(year, ct);
        var s = await StatusAsync(year, ct);
        return await ToDtoAsync(s, ct);
    }

    public async Task<YearCloseDto> CloseAsync(Actor actor, int year, CancellationToken ct = default)
    {
        actor.Require("accounting.export");
        var today = await ValidYearAsync(year, ct);
        if (year >= today.Year)
        {
            throw AppException.Conflict("accounting.year_open", $"El año {year} no ha terminado.");
        }

        var s = await StatusAsync(year, ct);
        if (s.Active is not null)
        {
            throw AppException.Conflict("accounting.year_closed", $"El año {year} ya está cerrado.");
        }

        List<(string, string?, string?, string, decimal, decimal)> lines = [];
        // Ordinal sort keeps the line order the same on every close of the year.
        foreach (var (account, balance) in s.Balances.OrderBy(b => b.Account, StringComparer.Ordinal))
        {
            // Each line posts the opposite of the account's net to bring it to zero. An income
            // account with net -1000 (credit) gets a 1000 debit, and a cost account with net 600
            // gets a 600 credit.
            lines.Add((account, null, null, $"Cierre {year}", balance < 0 ? -balance : 0, balance > 0 ? balance : 0));
        }

        if (lines.Count == 0)
        {
            throw AppException.Conflict("accounting.year_empty", $"El año {year} no tiene ingresos, costos ni gastos para cerrar.");
        }

        // The counter balances to zero: income is credit-natured, cost and expenses
        // debit-natured, so their net goes with the opposite sign onto the result line.
        var result = -s.Balances.Sum(b => b.Balance);
        // In that example the sum is -400, so result is 400 and is credited to the profit account.
        // A zero result adds no line, since the other lines already balance.
        if (result > 0)
        {
            lines.Add((ProfitAccount, null, null, $"Utilidad del ejercicio {year}", 0, result));
        }
        else if (result < 0)
        {
            lines.Add((LossAccount, null, null, $"Pérdida del ejercicio {year}", -result, 0));
        }

        var date = new DateOnly(year, 12, 31);
        data.Add(new JournalEntry(
            date,
            clock.UtcNow,
            LedgerSource.YearClose,
            KeyOf(year),
            s.NextSequence,
            $"CIERRE-{year}",
            $"Cierre del año {year}: {(result >= 0 ? "utilidad" : "pérdida")} de {Math.Abs(result):N2}",
            lines,
            actor.UserId));

        // Through the ledger, not straight into the table: once the year is closed,
        // production freezes every account the close just moved.
        await ledger.CloseThroughAsync(actor, date, ct);
        audit.Add(new AuditEntry(
            clock.UtcNow,
            "accounting.year_closed",
            actor.UserId,
            null,
            actor.Terminal,
            $"Cierre del año {year}: {(result >= 0 ? "utilidad" : "pérdida")} de {Math.Abs(result):N2} a {(result >= 0 ? ProfitAccount : LossAccount)}"));

        await uow.SaveChangesAsync(ct);

        s = await StatusAsync(year, ct);
        return await ToDtoAsync(s, ct);
    }

    /// <summary>
    /// Reverses the year close: posts the mirrored entry and puts the year back in
    /// edit mode. Refused when a later year is already closed, or when the books have
    /// moved since the close (a manual entry on the result line); reversing then would
    /// distort both years.
    /// </summary>
    public async Task<YearCloseDto> ReverseAsync(Actor actor, int year, CancellationToken ct = default)
    {
        actor.Require("accounting.export");
        await ValidYearAsync(year, ct);
        var s = await StatusAsync(year, ct);
        if (s.Active is not { } active)
        {
            throw AppException.Conflict("accounting.year_not_closed", $"El año {year} no está cerrado.");
        }

        if (s.ReverseBlocked is { } blocked)
        {
            throw AppException.Conflict("accounting.year_reverse_blocked", blocked);
        }

        // The mirror reopens the year by hand, not through the ledger's freeze:
        // freezes only grow, and production would refuse the fix.
        var lines = active.Lines
            .OrderBy(l => l.LineNo)
            .Select(l => (l.Account, l.ThirdPartyId, l.ThirdPartyName, $"Reversión del cierre {year}", l.Credit, l.Debit));
        // Every line has debit and credit swapped. The entry keeps the close's date and year key
        // and takes the next, odd, sequence.
        data.Add(new JournalEntry(
            active.Date,
            clock.UtcNow,
            LedgerSource.YearClose,
            KeyOf(year),
            s.NextSequence,
            $"CIERRE-{year}-R",
            $"Reversión del cierre del año {year}",
            lines,
            actor.UserId));
        audit.Add(new AuditEntry(
            clock.UtcNow,
            "accounting.year_close_reversed",
            actor.UserId,
            null,
            actor.Terminal,
            $"Reversión del cierre del año {year}"));

        await uow.SaveChangesAsync(ct);

        s = await StatusAsync(year, ct);
        return await ToDtoAsync(s, ct);
    }

    /// <summary>
    /// Years close on the business clock, so needing to close one you have not reached
    /// yet is refused clearly here rather than as "the year is not over" further down.
    /// </summary>
    private async Task<DateOnly> ValidYearAsync(int year, CancellationToken ct)
    {
        var today = DateOnly.FromDateTime(clock.ToLocal(clock.UtcNow, (await reference.BusinessAsync(ct)).TimeZoneId));
        // The current year passes here so it can be viewed; CloseAsync refuses it separately.
        if (year is < 2000 || year > today.Year)
        {
            throw new AppException(AppErrorKind.Validation, "accounting.year", "Elija un año válido.");
        }

        return today;
    }

    private sealed record Status(int Year, List<(string Account, decimal Balance)> Balances,
        JournalEntry? Active, string? ReverseBlocked, int NextSequence);

    private async Task<Status> StatusAsync(int year, CancellationToken ct)
    {
        var from = new DateOnly(year, 1, 1);
        var to = new DateOnly(year, 12, 31);

        var lines = data.Query<JournalLine>()
            .Where(l => l.Account.StartsWith("4") || l.Account.StartsWith("5") || l.Account.StartsWith("6") || l.Account.StartsWith("7"));
        var entries = data.Query<JournalEntry>();
        // Year-close entries are left out, so the balances still show the year's activity after
        // the close. The DTO keeps reporting the totals, and a re-close after a reversal rebuilds
        // the same lines.
        var sums = await data.ListAsync(
            from l in lines
            join e in entries on l.EntryId equals e.Id
            where e.Date >= @from && e.Date <= to && e.Source != LedgerSource.YearClose
            group (l.Debit - l.Credit) by l.Account into g
            select new { Account = g.Key, Net = g.Sum(x => x) },
            ct);
        // Accounts that net to zero get no close line. If every account nets to zero, CloseAsync
        // refuses the year as empty.
        var balances = sums.Where(x => x.Net != 0).Select(x => (x.Account, x.Net)).ToList();

        var all = await data.ListAsync(data.Query<JournalEntry>().Where(e => e.Source == LedgerSource.YearClose), ct);
        var history = all.Where(e => e.SourceId == KeyOf(year)).OrderBy(e => e.Sequence).ToList();
        // A close entry always has an even Sequence and its reversal the odd one after it (0
        // close, 1 reversal, 2 re-close), so the year counts as closed only while the newest entry
        // for its key is even.
        var active = history.LastOrDefault() is { Sequence: var sequence } last && sequence % 2 == 0 ? last : null;

        string? blocked = null;
        if (active is not null)
        {
            // Later activity on the result line invalidates the close: after a previous
            // year's close the line carries that year's accumulated result, so even a
            // later close would return the wrong amount and distort both years.
            var grouped = all.GroupBy(e => e.SourceId);
            // Takes each key's newest entry. Closes are dated 31 December of their year, so Date >
            // to picks only later years, and this year's own entry, dated exactly to, never
            // counts.
            var later = grouped.Select(g => g.OrderBy(e => e.Sequence).Last())
                .Where(e => e.Date > to)
                .ToList();
            var postedAt = active.PostedUtc;
            // Compared by PostedUtc, not by entry date, so a booking back-dated into any year
            // still blocks if it was posted after this close.
            var moved = await data.AnyAsync(
                from l in data.Query<JournalLine>().Where(l => l.Account.StartsWith("36") || l.Account.StartsWith("37"))
                join e in data.Query<JournalEntry>().Where(e => e.Source != LedgerSource.YearClose && e.PostedUtc > postedAt) on l.EntryId equals e.Id
                select l.EntryId,
                ct);
            if (later.Any(e => e.Sequence % 2 == 0))
            {
                blocked = "Ya hay un año posterior cerrado: reverse primero ese cierre.";
            }
            else if (moved)
            {
                blocked = "Después del cierre hubo movimientos en el resultado del ejercicio o en utilidades acumuladas.";
            }
        }

        // With no history the first close gets sequence 0. Otherwise the next number continues the
        // close/reversal alternation.
        return new Status(year, balances, active, blocked, history.Count == 0 ? 0 : history[^1].Sequence + 1);
    }

    private async Task<YearCloseDto> ToDtoAsync(Status s, CancellationToken ct)
    {
        // Income nets negative, so it is negated to report revenue as a positive figure. revenue -
        // costs - expenses then equals the negated sum of all balances, the same figure CloseAsync
        // posts.
        var revenue = -s.Balances.Where(b => b.Account[0] == '4').Sum(b => b.Balance);
        var costs = s.Balances.Where(b => b.Account[0] is '6' or '7').Sum(b => b.Balance);
        var expenses = s.Balances.Where(b => b.Account[0] == '5').Sum(b => b.Balance);
        var result = revenue - costs - expenses;

        string? user = null;
        if (s.Active is not null)
        {
            user = await data.FirstOrDefaultAsync(data.Query<Domain.Users.User>().Where(u => u.Id == s.Active.UserId).Select(u => u.DisplayName), ct);
        }

        var today = DateOnly.FromDateTime(clock.ToLocal(clock.UtcNow, (await reference.BusinessAsync(ct)).TimeZoneId));
        // Checked in the same order as CloseAsync's refusals; a null reason means the year can be
        // closed.
        var reason = s.Active is not null ? "El año ya está cerrado."
            : s.Year >= today.Year ? $"El año {s.Year} no ha terminado."
            : s.Balances.Count == 0 ? $"El año {s.Year} no tiene ingresos, costos ni gastos para cerrar."
            : null;

        return new YearCloseDto(
            s.Year,
            revenue,
            costs,
            expenses,
            result,
            result >= 0 ? ProfitAccount : LossAccount,
            s.Active is not null,
            s.Active?.PostedUtc,
            user,
            s.Active is not null && s.ReverseBlocked is null,
            s.ReverseBlocked,
            reason is null,
            reason);
    }
}
