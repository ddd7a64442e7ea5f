namespace Lanverex.UI.Pages.Restaurant;

/// <summary>How a category's orders reach the kitchen: printed and on screen, or only one of them.</summary>
public enum CategoryOutput { Both, PrintOnly, ScreenOnly }
