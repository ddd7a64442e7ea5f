/*
 * Immutable records for a profit report over a date range: product rows with sales, cost, profit
 * and margin, plus a totals row.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

public sealed record ProfitRow(
    Guid ProductId,
    string Code,
    string Name,
    string? Category,
    decimal Quantity,
    decimal NetSales,
    decimal Cost,
    decimal Profit,
    decimal MarginPercent);

public sealed record ProfitReportDto(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<ProfitRow> Rows,
    ProfitRow Totals);
