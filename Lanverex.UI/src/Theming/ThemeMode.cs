namespace Lanverex.UI.Theming;

/// <summary>Light or dark; Auto follows the operating system.</summary>
public enum ThemeMode { Auto, Light, Dark }
