namespace Lanverex.UI.Pages.Pos.Caja;

/// <summary>A key of the till and what it does, as the help lists it.</summary>
public sealed record Shortcut(string Key, string Label);
