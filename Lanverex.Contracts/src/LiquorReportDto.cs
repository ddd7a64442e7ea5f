/*
 * Immutable records carrying a liquor report: a date range and per-product stock, sales and
 * count-difference rows.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// The bottle-based figures are nullable, so a row may leave them empty.
/// </summary>
public sealed record LiquorRow(
    Guid ProductId,
    string Code,
    string Name,
    string Unit,
    decimal? BottleSize,
    decimal Stock,
    decimal? StockBottles,
    decimal SoldQuantity,
    decimal? SoldBottles,
    decimal CountDifference,
    decimal CountDifferenceValue);

public sealed record LiquorReportDto(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<LiquorRow> Rows);
