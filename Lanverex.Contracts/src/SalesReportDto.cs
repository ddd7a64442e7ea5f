using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>One row of the aggregate sales report (a group, or the grand total).</summary>
public sealed record SalesReportRow(
    string Key,
    string Label,
    int Documents,
    decimal Quantity,
    decimal Gross,
    decimal Discount,
    decimal Base,
    decimal Tax,
    decimal Total);

/// <summary>
/// Aggregate sales report for the From–To period, with one row per Grouping group and a separate
/// grand-total row.
/// </summary>
public sealed record SalesReportDto(
    DateOnly From,
    DateOnly To,
    SalesGrouping Grouping,
    IReadOnlyList<SalesReportRow> Rows,
    SalesReportRow Totals);
