using Microsoft.JSInterop;

namespace Lanverex.UI.Shared;

/// <summary>How values are written into exported files.</summary>
public static class Export
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>A number in the export's own format — invariant culture so
    /// 42,5 in Spanish does not become 425 in the file.</summary>
    public static string Money(decimal value) => value.ToString("0.##", Inv);
    /// <summary>
    /// Up to four decimals and no trailing zeros: 1.50m gives "1.5" and 3m gives "3".
    /// </summary>
    public static string Number(decimal value) => value.ToString("0.####", Inv);

    /// <summary>A server-local date+time as the server writes it.</summary>
    public static string Date(DateTime local) => local.ToString("yyyy-MM-dd HH:mm", Inv);
    /// <summary>
    /// Whole days get a midnight time so day columns have the same "yyyy-MM-dd HH:mm" shape as
    /// Date.
    /// </summary>
    public static string Day(DateOnly day) => day.ToString("yyyy-MM-dd", Inv) + " 00:00";

    /// <summary>The period caption repeated on every export.</summary>
    public static string Period(DateTime? from, DateTime? to)
        => $"Periodo: {from?.ToString("dd/MM/yyyy") ?? "—"} a {to?.ToString("dd/MM/yyyy") ?? "—"}";
}
