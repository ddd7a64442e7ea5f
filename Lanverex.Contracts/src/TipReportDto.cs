/*
 * Immutable records for a tip report: one row per waiter, plus totals across a date range.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// WaiterId is nullable, so a row can carry only the Waiter name.
/// </summary>
public sealed record TipRowDto(Guid? WaiterId, string Waiter, int Bills, decimal Sales, decimal Tips);

public sealed record TipReportDto(DateOnly From, DateOnly To, IReadOnlyList<TipRowDto> Rows,
    decimal TotalTips, decimal TotalSales, decimal PoolShare);
