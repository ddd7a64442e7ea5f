using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Countries;
using Lanverex.Domain.Currencies;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using CashSessionEntity = Lanverex.Domain.Cash.CashSession;

namespace Lanverex.Application.Retail;

/// <summary>
/// Cash session service.
///
/// Reports handed to a third party (checker, auditor) are blind: the position against what the
/// system says (difference, expected cash) is shown only to users who may see the expected amount.
/// A worker who reports to the system cannot see the expected amount and learn what to declare.
/// </summary>
public sealed partial class CashService
{
    private async Task<List<ForeignCashCount>> ForeignCountsAsync(CashReportDto report, CloseSessionRequest request, CancellationToken ct)
    {
        var expected = (report.ForeignCash ?? Array.Empty<ForeignCashDto>()).ToDictionary(f => f.Currency, f => f.Expected);
        // Counted codes are trimmed and upper-cased and repeated rows are summed, so " usd" and
        // "USD" count as one currency. Expected codes are used as reported.
        var counted = (request.CountedForeign ?? Array.Empty<ForeignCountDto>())
            .Where(c => !string.IsNullOrWhiteSpace(c.Currency))
            .GroupBy(c => c.Currency.Trim().ToUpperInvariant())
            .ToDictionary(g => g.Key, g => g.Sum(c => c.Counted));

        // The exact value of the gap in national currency, converted at the rate of the day.
        var result = new List<ForeignCashCount>();
        // The union gives a row to a currency that was only expected or only counted. The rows
        // come out in code order.
        foreach (var code in expected.Keys.Union(counted.Keys).Order())
        {
            var theirs = expected.GetValueOrDefault(code);
            var counting = counted.GetValueOrDefault(code);
            // A currency with nothing expected and nothing counted gets no row.
            if (theirs == 0 && counting == 0)
                continue;
            // When expected and counted agree there is no gap to value, so the rate lookup is
            // skipped and 1 is passed instead.
            var rate = theirs == counting ? 1m : (await reference.PaymentRateAsync(code, null, ct)).Rate;
            result.Add(new ForeignCashCount(code, theirs, counting, rate));
        }
        return result;
    }

    /// <summary>
    /// Either permission is enough to see expected amounts.
    /// </summary>
    private static bool CanSeeExpected(Actor actor)
        => actor.Has("cash.view-expected") || actor.Has("reports.view");

    /// <summary>
    /// The report a checker sees. The totals, the movements and the comparison against what the
    /// system says (difference, expected cash) are removed; whoever does not count money does not
    /// learn from the paper what the system expects to be found. The count rows and the currencies
    /// stay, with their expected amounts zeroed, so the paper still lists what is to be tallied.
    /// </summary>
    private static CashReportDto Blind(CashReportDto z) => z with
    {
        SalesCount = 0,
        ReturnsCount = 0,
        Gross = 0,
        Discounts = 0,
        Base = 0,
        Tax = 0,
        NetTotal = 0,
        ReturnsTotal = 0,
        ByMethod = [],
        ByTax = [],
        CashIn = 0,
        CashOut = 0,
        ExpectedCash = 0,
        InternalTotal = 0,
        ElectronicTotal = 0,
        Movements = [],
        ReceiptsTotal = 0,
        ByMethodName = [],
        Session = z.Session with
        {
            Counts = z.Session.Counts.Select(c => c with { Expected = 0, Difference = 0 }).ToList(),
        },
        ForeignCash = z.ForeignCash?.Select(f => f with { Received = 0, ChangeGiven = 0, Expected = 0, LegalValue = 0 }).ToList(),
        Blind = true,
        LateSalesCount = 0,
        LateSalesTotal = 0,
        LateCash = 0,
    };

    /// <summary>Checks the count of notes and coins against the counted cash and describes it.</summary>
    private static string DescribeDenominations(CloseSessionRequest request)
    {
        var rows = request.Denominations;
        if (rows is null || rows.Count == 0)
            return string.Empty;

        // Every value must be positive. A quantity of zero is allowed, but a negative one is not.
        if (rows.Any(d => d.Value <= 0 || d.Quantity < 0))
            throw new AppException(AppErrorKind.Validation, "cash.denomination_invalid", "El conteo de billetes y monedas tiene valores inválidos.");

        // Both readings must give the same amount.
        var total = rows.Sum(d => d.Value * d.Quantity);
        // The match must be exact. For example, 3 notes of 10000 and 4 coins of 500 make 32000,
        // which must equal CountedCash.
        if (total != request.CountedCash)
            throw new AppException(AppErrorKind.Validation, "cash.denomination_mismatch",
                "La suma de billetes y monedas no coincide con el efectivo contado.");

        // Zero-quantity rows are dropped, equal values are merged and the largest goes first. Rows
        // 500x4, 10000x1 and 500x2 read " (1x10,000, 6x500)" under an English culture.
        var detail = string.Join(", ", CountedDenominations(request)
            .Select(d => $"{d.Quantity}x{d.Value:N0}"));
        return " (" + detail + ")";
    }

    /// <summary>Quantities grouped by value and ordered as a till is usually counted.</summary>
    private static List<DenominationCountDto> CountedDenominations(CloseSessionRequest request)
        => (request.Denominations ?? Array.Empty<DenominationCountDto>())
           .Where(d => d.Quantity > 0)
           .GroupBy(d => d.Value)
           .Select(g => new DenominationCountDto(g.Key, g.Sum(d => d.Quantity)))
           .OrderByDescending(d => d.Value)
           .ToList();

    /// <summary>
    /// Builds a report of a session by id, or null if it does not exist; blind when asked.
    /// </summary>
    public async Task<CashReportDto?> ReportForPrintAsync(Guid sessionId, bool blind, CancellationToken ct = default)
    {
        var session = await data.FirstOrDefaultAsync(data.Query<CashSessionEntity>().Where(s => s.Id == sessionId), ct);
        if (session is null)
            return null;

        var report = await BuildReportAsync(session, ct);
        // The blind copy is cut from the full report, so both come from the same figures.
        return blind ? Blind(report) : report;
    }

    /// <summary>
    /// The blind count of a session that has already closed. Only whoever closed it or who may see
    /// the expected amount may print it.
    /// </summary>
    public async Task<CashReportDto> CountedAsync(Actor actor, Guid sessionId, CancellationToken ct = default)
    {
        var session = await data.FirstOrDefaultAsync(data.Query<CashSessionEntity>().Where(s => s.Id == sessionId), ct)
            ?? throw AppException.NotFound("cash.session_not_found", "Turno no encontrado.");
        // The blind count is printed only after the close, never for a shift still running.
        if (session.IsOpen)
            throw AppException.Conflict("cash.session_open", "El turno sigue abierto: el conteo de caja se imprime al cerrarlo.");

        // Require is reached only when the actor did not close the session and lacks both
        // cash.view-expected and reports.view.
        if (session.ClosedById != actor.UserId && !CanSeeExpected(actor))
            actor.Require("cash.view-expected");

        return Blind(await BuildReportAsync(session, ct));
    }

    /// <summary>
    /// Current and recent sessions for supervision.
    /// </summary>
    public async Task<IReadOnlyList<CashSessionDto>> GetSessionsAsync(Actor actor, int take, CancellationToken ct = default)
    {
        // The same people who count the drawer read back the sessions they closed.
        if (!actor.Has("reports.view"))
            actor.Require("cash.close");

        // The take is clamped to 1..500. A take of 0 gives 1 session, and 10000 gives 500.
        var sessions = await data.ListAsync(data.Query<CashSessionEntity>().OrderByDescending(s => s.OpenedUtc).Take(Math.Clamp(take, 1, 500)), ct);
        // All registers, deactivated ones too, so older sessions keep theirs.
        var registers = await data.ListAsync(data.Query<Lanverex.Domain.Cash.CashRegister>(), ct);

        return sessions.Select(s => ToDto(s, registers)).ToList();
    }

    private static void RequireSupervisor(Actor actor)
    {
        // A supervisor holds reports.view or cash.view-expected.
        if (!actor.Has("reports.view"))
            actor.Require("cash.view-expected");
    }

    /// <summary>
    /// Supervision of every active register: the open shift, if any, and the last close.
    /// </summary>
    public async Task<IReadOnlyList<RegisterStatusDto>> GetRegisterStatusAsync(Actor actor, CancellationToken ct = default)
    {
        RequireSupervisor(actor);

        // Deactivated registers drop out of the supervision.
        var registers = await data.ListAsync(data.Query<Lanverex.Domain.Cash.CashRegister>()
            .Where(r => r.IsActive)
            .OrderBy(r => r.Code), ct);

        var branches = (await data.ListAsync(data.Query<Branch>(), ct))
            .ToDictionary(b => b.Id, b => b.Name);

        var open = await data.ListAsync(
            data.Query<CashSessionEntity>().Where(s => s.Status == CashSessionStatus.Open), ct);

        var result = new List<RegisterStatusDto>();
        foreach (var r in registers)
        {
            RegisterOpenShiftDto? shift = null;
            // Open sessions are loaded once for all registers. Only the first open session of a
            // register is shown.
            var o = open.FirstOrDefault(d => d.RegisterId == r.Id);
            if (o is not null)
            {
                // The situation of the open shift so far.
                var situation = await BuildReportAsync(o, ct);
                shift = new RegisterOpenShiftDto(o.Id, o.OpenedByName, o.OpenedUtc,
                    o.OpeningAmount, situation.SalesCount, situation.NetTotal, situation.ExpectedCash);
            }

            // The last close is the most recent non-open session by ClosedUtc.
            var last = await data.FirstOrDefaultAsync(data.Query<CashSessionEntity>()
                .Where(x => x.RegisterId == r.Id && x.Status != CashSessionStatus.Open)
                .OrderByDescending(x => x.ClosedUtc), ct);

            result.Add(new RegisterStatusDto(r.Id, r.Name, branches.GetValueOrDefault(r.BranchId),
                shift,
                last is null ? null
                    : new RegisterLastCloseDto(last.Id, last.ZNumber, last.ClosedUtc ?? last.OpenedUtc,
                        last.ClosedByName, last.Counts.Where(c => c.Method == PaymentMethod.Cash).Sum(c => c.LegalDifference))));
        }

        return result;
    }

    /// <summary>
    /// Cash received and given back, grouped by currency, for the count at the close.
    /// </summary>
    private async Task<List<ForeignCashDto>> ForeignCashAsync(IReadOnlyList<SalePayment> payments, CancellationToken ct)
    {
        if (payments.Count == 0)
            return [];

        var codes = payments.Select(p => p.Currency).Distinct().ToList();
        var currencies = await data.ListAsync(data.Query<Lanverex.Domain.Currencies.Currency>().Where(c => codes.Contains(c.Code)), ct);
        var byCode = currencies.ToDictionary(c => c.Code);

        return payments.GroupBy(p => p.Currency).OrderBy(g => g.Key).Select(g =>
        {
            var received = g.Sum(p => p.ForeignTendered);
            // Change counts as given back only when it was paid in this same currency.
            var givenBack = g.Where(p => p.ChangeCurrency == g.Key).Sum(p => p.ChangeForeign);
            // Change is added to Amount only when no change currency is set. Amount 90 and Change
            // 10 with ChangeCurrency null give 100.
            var total = g.Sum(p => p.Amount + (p.ChangeCurrency is null ? p.Change : 0m));
            var currency = byCode.GetValueOrDefault(g.Key);
            // A currency missing from the table shows its code as symbol and 2 decimals.
            return new ForeignCashDto(g.Key, currency?.Symbol ?? g.Key, currency?.Decimals ?? 2,
                received, givenBack, received - givenBack, total);
        }).ToList();
    }

    /// <summary>
    /// A cash payment out of a drawer needs that cash in the drawer. The session is locked while
    /// the cash it holds is worked out.
    /// </summary>
    public async Task EnsureCashAvailableAsync(Actor actor, CashSessionEntity session, decimal amount, CancellationToken ct)
    {
        // The lock comes before the open check and the report, so the cash is worked out on the
        // locked session.
        await data.LockAsync(session, ct);

        // The cash of this drawer, not that of whichever box the seller is at this moment.
        if (!session.IsOpen)
            throw AppException.Conflict("cash.session_closed", "El turno de esa caja se cerró. Abra el turno o pague por transferencia.");

        var report = await BuildReportAsync(session, ct);
        // A negative expected cash is taken as an empty drawer, so any positive payment is
        // refused. An amount equal to what is available passes: 20,000 against 20,000 is allowed.
        var available = Math.Max(0m, report.ExpectedCash);
        if (amount <= available)
            return;

        // What the seller is shown depends on what the seller may see.
        var detail = CanSeeExpected(actor)
            ? $"En el cajón de esa caja hay {available:N0} en efectivo y el pago es de {amount:N0}."
            : $"El efectivo del cajón de esa caja no alcanza para {amount:N0}.";
        throw AppException.Conflict("cash.insufficient",
            $"{detail} Pague por transferencia o un valor menor. Si metió más efectivo al cajón, registre primero esa entrada en la caja.");
    }

    /// <summary>
    /// The session a sale lands on, which must exist and be open.
    /// </summary>
    public async Task<CashSessionEntity> RequireOpenAsync(Guid sessionId, CancellationToken ct)
    {
        // Lock the session before reading it.
        await data.LockIdAsync<CashSessionEntity>(sessionId, ct, true);

        var session = await data.FindAsync<CashSessionEntity>(sessionId, ct)
                      ?? throw AppException.NotFound("cash.session_not_found", "Turno no encontrado.");
        if (!session.IsOpen)
            throw AppException.Conflict("cash.session_closed", "El turno de caja está cerrado. Abra la caja para vender.");
        return session;
    }
}
