using MudBlazor;

namespace Lanverex.UI.Shared;

/// <summary>Icon names the till's markup uses, on MudBlazor's Material icons.</summary>
public static class Material
{
    public const string PrintOutline = Icons.Material.Outlined.Print;
    public const string SearchOutline = Icons.Material.Outlined.Search;
}

/// <summary>Icon names the back office's markup uses, on MudBlazor's Material icons.</summary>
public static class MudNx
{
    public const string EmployeeAdd = Icons.Material.Rounded.PersonAdd;
    public const string PrivacyTip = Icons.Material.Rounded.PrivacyTip;
}

/// <summary>The brand's own icon names, on MudBlazor's Material icons.</summary>
public static class BraderenIcons
{
    public const string ReceiptSettings = Icons.Material.Outlined.ReceiptLong;
}
