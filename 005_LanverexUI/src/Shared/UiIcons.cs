using MudBlazor;

namespace Lanverex.UI.Shared;

/// <summary>Icon names the till's markup uses, on MudBlazor's Material icons.</summary>
public static class Material
{
    public const string PrintOutline = Icons.Material.Outlined.Print;
    public const string SearchOutline = Icons.Material.Outlined.Search;
}

/// <summary>The brand's own icon names, on MudBlazor's Material icons.</summary>
public static class BraderenIcons
{
    public const string ReceiptSettings = Icons.Material.Outlined.ReceiptLong;
}
