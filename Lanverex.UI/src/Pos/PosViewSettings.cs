namespace Lanverex.UI.Pos;

/// <summary>How the desk's sales screen is arranged. Remembered per workstation.</summary>
public sealed record PosViewSettings
{
    /// <summary>
    /// With no initializer, Layout and Categories start at their enums' zero value. Saved JSON that
    /// lacks a property keeps these defaults.
    /// </summary>
    public PosArrangement Layout { get; init; }

    public PosCategoryPlacement Categories { get; init; }

    /// <summary>Exact words by default: a name can never vanish behind a sound-alike one.</summary>
    public PosSearchMode Search { get; init; } = PosSearchMode.Phrase;

    public PosCardSize CardSize { get; init; } = PosCardSize.Normal;

    public bool ShowImages { get; init; } = true;
    public bool ShowSku { get; init; } = true;
    public bool ShowPrices { get; init; } = true;
    public bool FavoritesFirst { get; init; } = true;

    /// <summary>Shows the receipt in its own little screen even if the cashier does not print every receipt.</summary>
    public bool AlwaysShowReceipt { get; init; } = true;
}
