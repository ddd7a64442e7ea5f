/*
 * Builds cash-reconciliation reports for retail branches and serves them over HTTP under
 * /api/retail. ComputeCash loads a branch's payments, other income and payouts, overtime data and
 * prior balances for a date range, passes them to CashCalculator, and maps the result to a DTO.
 * Snapshot resolves a session, runs that computation and stores the report, marked as closing or
 * not. The endpoints list sessions, show or close one through Snapshot, reopen one by clearing its
 * closing data, and forward printing to PrintService. Every endpoint requires an authenticated
 * user.
 */
using Microsoft.EntityFrameworkCore;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Infrastructure.Persistence;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class CashEndpoints
{
    /// <summary>
    /// Every date filter below treats from and to as inclusive day bounds, so a one-day report has
    /// from equal to to.
    /// </summary>
    private static async Task<CashReportDto> ComputeCash(Guid branchId, DateOnly from, DateOnly to,
        LanverexDbContext db, CashCalculator calculator, CancellationToken ct)
    {
        var key = CompanyKey.Of(db);
        var range = new DateRange(from, to);
        // Payments are loaded into memory here, so the calculator receives lists rather than
        // queries.
        var payments = db.PaymentPortions.AsNoTracking()
            .Where(p => p.BranchId == branchId && p.OperationDate >= from && p.OperationDate <= to)
            .ToList();
        var otherIncome = db.BranchOtherIncomes.AsNoTracking()
            .Where(o => o.BranchId == branchId && o.Date >= from && o.Date <= to).ToList();
        var othPayouts = db.BranchOtherPayouts.AsNoTracking()
            .Where(o => o.BranchId == branchId && o.Date >= from && o.Date <= to).ToList();
        // Only the branch narrows the working times. ExpectedOvertime applies the range to them
        // later, together with today's date.
        var times = db.BranchTimes.AsNoTracking().Where(t => t.BranchId == branchId).ToList();
        // Tariffs are the only rows also filtered by the company key taken from the context.
        var tariffs = db.BranchOvertimeTariffs.AsNoTracking()
            .Where(t => t.CompanyKey == key && t.BranchId == branchId).ToList();

        // Spent and cancelled overtime quantities are summed in memory after ToList, so a range
        // with no rows gives zero for each.
        var report = calculator.Calculate(new CashCalculationInput
        {
            Range = range,
            Payments = payments,
            OtherIncome = otherIncome,
            PreviousBalance = CashMovements.SumHandledUntil(db, branchId, range),
            Expenses = CashMovements.Expenses(db, branchId, range),
            OtherPayout = othPayouts.Sum(o => o.Amount),
            NetSales = BranchQueries.NetSales(db, branchId, range),
            ExpectedOvertime = PayrollCalculator.ExpectedOvertime(times, tariffs, range, Date.Today),
            SpentOnTime = db.BranchOvertimeSpents.AsNoTracking()
                .Where(s => s.BranchId == branchId && s.Date >= from && s.Date <= to).ToList().Sum(s => s.Qty),
            CancelledOnTime = db.BranchOvertimeCancellations.AsNoTracking()
                .Where(s => s.BranchId == branchId && s.Date >= from && s.Date <= to).ToList().Sum(s => s.Qty),
        });
        return report.ToDto();
    }

    /// <summary>Guarda el informe de cuadre como snapshot auditable y lo devuelve.</summary>
    private static async Task<CashReportDto> Snapshot(
        Guid id, DateOnly from, DateOnly to, bool isClosing,
        ActorResolver a, CashService cash, CancellationToken ct)
    {
        // The session is resolved before the computation so that SaveReportAsync has a session to
        // attach the snapshot to.
        var session = await cash.FindOrOpenAsync(id, ct);
        var report = await ComputeCash(id, from, to, cash.Db, cash.Calculator, ct);
        // The same report is stored as a snapshot with the resolved actor and returned, so the
        // caller sees exactly what was saved. isClosing tells a final close apart from a refresh.
        await cash.SaveReportAsync(session, a.Bind(), CashReportSnapshot.From(report), isClosing, ct);
        return report;
    }

    public static void MapRetailCash(this WebApplication app)
    {
        var g = app.MapGroup("/api/retail");

        g.MapGet("/cash", async (DateOnly? from, DateOnly? to, Guid? registerId,
                bool? open, bool? onlyDifferences, string? user, int? take, Guid? branchId,
                System.Security.Claims.ClaimsPrincipal u,
                ActorResolver a, CashService s, CancellationToken ct) =>
            {
                // Params.DayRange supplies the bounds when the query string omits from or to.
                var (from2, to2) = Params.DayRange(from, to);

                // A session overlaps the range when it opened by the end of the last day and is
                // either still open or closed on or after the start of the first day. For example,
                // a session opened on the 3rd and closed on the 5th matches a range from the 4th
                // to the 10th.
                var query = s.Db.CashSessions.AsNoTracking()
                    .Where(x => x.OpenedAt <= to2.ToDateTime(TimeOnly.MaxValue)
                                && (x.ClosedAt == null || x.ClosedAt >= from2.ToDateTime(TimeOnly.MinValue)));
                if (branchId is { } b) query = query.Where(x => x.BranchId == b);
                // open=true keeps only sessions without ClosedAt, open=false keeps only closed
                // ones, and a missing value applies no filter.
                if (open is { } o) query = query.Where(x => (x.ClosedAt == null) == o);
                if (registerId is { } r) query = query.Where(x => x.RegisterId == r);
                // A user value that parses as a GUID filters by operator id. Any other non-empty
                // text must match the operator name exactly.
                if (Params.TryGuid(user) is { } op) query = query.Where(x => x.OperatorId == op);
                else if (user is { Length: > 0 } opName)
                    query = query.Where(x => x.OperatorName == opName);
                // Sessions come newest first and are capped at take, or 200 by default. At least
                // one row is kept even when take is zero or negative.
                var sessions = query.OrderByDescending(x => x.OpenedAt)
                    .Take(Math.Max(1, take ?? 200)).ToList();

                var result = new List<CashSessionDto>();
                foreach (var session in sessions)
                {
                    // The differences filter runs on the already capped list, so fewer than take
                    // rows can come back. Sessions with a null or zero difference are skipped.
                    if (onlyDifferences == true && session.Difference is null or 0m)
                        continue;
                    var dFrom = DateOnly.FromDateTime(session.OpenedAt);
                    // Open sessions are reported up to today. Each report is recomputed in turn
                    // from the session's branch data.
                    var dTo = session.ClosedAt is { } ca ? DateOnly.FromDateTime(ca) : Date.Today;
                    var report = await ComputeCash(session.BranchId, dFrom, dTo, s.Db, s.Calculator, ct);
                    result.Add(report.Session);
                }
                return Results.Ok(result);
            })
            .WithName("ListCashSessions")
            .RequireAuthorization(Policies.Authenticated);

        // Cuadre abierto: calcula al vuelo y refresca el snapshot (no se edita a mano).
        g.MapGet("/cash/{id:guid}",
                async (Guid id, System.Security.Claims.ClaimsPrincipal u,
                    ActorResolver a, CashService s, CancellationToken ct)
                => await Snapshot(id, Date.Today, Date.Today.AddDays(1), false, a, s, ct))
            .WithName("GetOpenCash")
            .RequireAuthorization(Policies.Authenticated);

        g.MapPost("/cash/{id:guid}/reopen", async (Guid id, ActorResolver a, CashService cash,
                CancellationToken ct,
                System.Security.Claims.ClaimsPrincipal u) =>
            {
                // The session must pass RequireOpenAsync. Its closing snapshot, reported cash and
                // cash counts are then cleared and saved, so a later close starts from an empty
                // count.
                var session = await cash.RequireOpenAsync(id, ct);
                session.ClosingSnapshotJson = null;
                session.ReportedCash = null;
                session.CashCounts = new();
                await cash.Db.SaveChangesAsync(ct);
                // The returned report runs from the session's opening day through today and is
                // computed after the save.
                var report = await ComputeCash(id, DateOnly.FromDateTime(session.OpenedAt), Date.Today,
                    cash.Db, cash.Calculator, ct);
                return Results.Ok(report.Session);
            })
            .WithName("ReopenCash")
            .RequireAuthorization(Policies.Authenticated);

        // Cierre de caja: cuadre + snapshot auditable + flag de cierre definitivo.
        g.MapPost("/cash/{id:guid}/close",
                async (Guid id, CloseSessionRequest r, System.Security.Claims.ClaimsPrincipal u,
                ActorResolver a, CashService s, CancellationToken ct)
                => await Snapshot(id, Date.Today,
                    DateOnly.FromDateTime(DateTime.UtcNow), true, a, s, ct))
            .WithName("CloseCash")
            .RequireAuthorization(Policies.Authenticated);

        // The plain statement returns PrintService's result directly, while the detailed variant
        // below wraps it in Results.Ok.
        g.MapPost("/cash/{id:guid}/print", async (Guid id,
                System.Security.Claims.ClaimsPrincipal u, ActorResolver a, PrintService s,
                CancellationToken ct) =>
            await s.PrintCashStatementAsync(id, a.Bind(), ct))
            .WithName("PrintCash")
            .RequireAuthorization(Policies.Authenticated);

        // This prints the same statement as the plain endpoint, with detailed set to true.
        g.MapPost("/cash/{id:guid}/print/detailed", async (Guid id, ActorResolver a,
                PrintService print, CancellationToken ct,
                System.Security.Claims.ClaimsPrincipal u) =>
            Results.Ok(await print.PrintCashStatementAsync(id, a.Bind(), ct, detailed: true)))
            .WithName("PrintCashDetailed")
            .RequireAuthorization(Policies.Authenticated);
    }
}
