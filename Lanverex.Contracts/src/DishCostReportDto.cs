/*
 * Immutable records carrying a dish cost report: a date range and per-product rows.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// Each row pairs theoretical and real cost figures for one product.
/// </summary>
public sealed record DishCostRow(
    Guid ProductId,
    string Code,
    string Name,
    decimal NetPrice,
    decimal TheoreticalCost,
    decimal TheoreticalPercent,
    decimal QuantitySold,
    decimal RealUnitCost,
    decimal RealPercent,
    decimal Variance);

public sealed record DishCostReportDto(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<DishCostRow> Rows);
