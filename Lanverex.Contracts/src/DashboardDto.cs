using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// Quick KPIs for the daily dashboard.
/// </summary>
public sealed record DashboardDto(
    decimal TodayTotal,
    int     TodayDocuments,
    decimal AverageTicket,
    decimal TodayReturns,
    int     OpenSessions,
    IReadOnlyList<SalesReportRow> TopProducts,
    IReadOnlyList<SalesReportRow> ByHour,
    decimal LastWeekSameTime = 0m);
