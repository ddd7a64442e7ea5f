namespace Lanverex.UI.Shared;

/// <summary>The shape of an <see cref="NxChart"/>.</summary>
public enum NxChartKind { Line, Area, Bar, Bars }
