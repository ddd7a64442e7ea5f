/*
 * Immutable records that carry a sales analysis for a current period and a previous period. They
 * hold headline figures with their percentage change, a trend series, and ranked lists with
 * shares.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

public sealed record TrendPoint(string Label, decimal Value, decimal Compare, string? Detail);

public sealed record RankItem(string Label, decimal Value, decimal SharePercent, string? Detail = null);

/// <summary>
/// Dividing by the absolute previous value keeps the sign meaningful: current 50 against previous
/// -100 gives 150.0, a rise. Rounding to one decimal uses the default to-even mode.
/// </summary>
public sealed record CompareKpi(string Label, decimal Current, decimal Previous, ExportColumnKind Kind = ExportColumnKind.Money)
{
    /// <summary>Porcentaje de cambio respecto al periodo anterior. Null si el anterior es cero.</summary>
    public decimal? ChangePercent => Previous == 0 ? null : Math.Round((Current - Previous) * 100m / Math.Abs(Previous), 1);
}

public sealed record SalesAnalysisDto(
    DateOnly From, DateOnly To, DateOnly PreviousFrom, DateOnly PreviousTo, bool ByMonth,
    IReadOnlyList<CompareKpi> Kpis,
    IReadOnlyList<TrendPoint> Trend,
    IReadOnlyList<RankItem> TopProducts,
    IReadOnlyList<RankItem> TopCategories,
    IReadOnlyList<RankItem> TopSellers,
    IReadOnlyList<RankItem> ByPayment);
