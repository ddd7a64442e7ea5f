/*
 * Lists cash sessions for supervisors, newest first and capped in number. Sessions can be filtered
 * by local date range, register, branch, open status and opener or closer name. Sale totals for
 * the sessions are loaded in one grouped query. Each session is then combined with its register
 * data and cash count into a row.
 */
using System.ComponentModel.DataAnnotations;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class CashService
{
public async Task<IReadOnlyList<CashSessionRowDto>> ListSessionsAsync(Actor actor, CashSessionsQuery query, CancellationToken ct)
{
    RequireSupervisor(actor);
    BusinessProfile business = await reference.BusinessAsync(ct);

    IQueryable<CashSession> sessions = data.Query<CashSession>();
    if (query.From is { } from)
    {
        // The date is read as local midnight in the business time zone and converted to UTC, so
        // day boundaries follow the business's clock.
        DateTime fromUtc = clock.LocalToUtc(from.ToDateTime(TimeOnly.MinValue), business.TimeZoneId);
        sessions = sessions.Where(s => s.OpenedUtc >= fromUtc);
    }

    if (query.To is { } to)
    {
        // The bound is the next day's local midnight and is compared with "<", so the whole To day
        // is included.
        DateTime toUtc = clock.LocalToUtc(to.AddDays(1).ToDateTime(TimeOnly.MinValue), business.TimeZoneId);
        sessions = sessions.Where(s => s.OpenedUtc < toUtc);
    }

    if (query.RegisterId is { } registerId)
    {
        sessions = sessions.Where(s => s.RegisterId == registerId);
    }

    if (query.BranchId is { } onlyBranch)
    {
        sessions = sessions.Where(s => s.BranchId == onlyBranch);
    }

    if (query.Open is { } open)
    {
        sessions = open
            ? sessions.Where(s => s.Status == CashSessionStatus.Open)
            : sessions.Where(s => s.Status != CashSessionStatus.Open);
    }

    if (!string.IsNullOrWhiteSpace(query.User))
    {
        // Names are matched against the trimmed, upper-cased text with Contains.
        string user = query.User.Trim().ToUpperInvariant();
        sessions = sessions.Where(s =>
            s.OpenedByName.Contains(user) || (s.ClosedByName != null && s.ClosedByName.Contains(user)));
    }

    List<CashSession> list = await data.ListAsync(
        sessions.OrderByDescending(s => s.OpenedUtc).Take(Math.Clamp(query.Take, 1, 1000)), ct);
    List<CashRegister> registers = await data.ListAsync(data.Query<CashRegister>(), ct);

    List<Guid> ids = [.. list.Select(s => s.Id)];
    IQueryable<Sale> salesQuery = data.Query<Sale>()
        .Where(x => ids.Contains(x.CashSessionId));
    var totalsList = await data.ListAsync(
        salesQuery
            .GroupBy(x => x.CashSessionId)
            .Select(g => new
            {
                Id = g.Key,
                Count = g.Count(x => x.Kind == SaleKind.Sale),
                Net = g.Sum(x => (x.Kind == SaleKind.Sale ? 1 : -1) * x.Total)
            }),
        ct);

    Dictionary<Guid, (int Tickets, decimal Net)> totals = totalsList
        .ToDictionary(x => x.Id, x => (x.Count, x.Net));

    List<CashSessionRowDto> rows = [];

    foreach (CashSession session in list)
    {
        (int tickets, decimal net) = totals.GetValueOrDefault(session.Id);
        CashSessionCount? cashCount = session.Counts.FirstOrDefault(c =>
            c.Method == PaymentMethod.Cash && c.Currency.Length == 0);
        // A recorded base-currency cash count wins. Otherwise an open session builds a live
        // report, and a closed one shows 0.
        decimal expectedCash = cashCount?.Expected ?? (session.IsOpen ? (await BuildReportAsync(session, ct)).ExpectedCash : 0m);
        rows.Add(new CashSessionRowDto(ToDto(session, registers), tickets, net, expectedCash,
            cashCount?.Counted, cashCount?.Difference));
    }

    // This filter runs after the Take cap, so it can return fewer rows than requested.
    return query.OnlyDifferences
        ? [.. rows.Where(r => r.CashDifference is not null && r.CashDifference != 0)]
        : rows;
}
}
