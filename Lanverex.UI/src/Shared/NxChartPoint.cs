namespace Lanverex.UI.Shared;

/// <summary>One labelled value of a chart.</summary>
/// <param name="Label">The category or the instant, already in its display form.</param>
/// <param name="Value">The headline value, if any.</param>
/// <param name="Compare">The comparison value, if any.</param>
/// <param name="Detail">Optional extra text for the point.</param>
public sealed record NxChartPoint(string Label, decimal? Value, decimal? Compare = null, string? Detail = null);
