namespace Lanverex.UI.Shared;

/// <summary>The shape of an <see cref="NxChart"/>: an area (Line draws as one) or columns (Bar).</summary>
public enum NxChartKind { Area, Bars, Line = Area, Bar = Bars }
