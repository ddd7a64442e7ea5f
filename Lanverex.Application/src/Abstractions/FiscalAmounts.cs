/*
 * Formats decimals independent of culture, so the separator is a period, and rounds fiscal amounts
 * with midpoints going away from zero.
 */
using System.Globalization;
using Lanverex.Domain.Fiscal;

namespace Lanverex.Application.Abstractions;

public static class FiscalAmounts
{
    public static string From(decimal value) => value.ToString(CultureInfo.InvariantCulture);
}

public static class FiscalMoney
{
    /// <summary>
    /// Whole units: 2.5 gives 3 and -2.5 gives -3, where Math.Round's default would give 2 and -2.
    /// </summary>
    public static decimal Round(decimal value) => Math.Round(value, 0, MidpointRounding.AwayFromZero);
    public static decimal Round(decimal value, int digits) => Math.Round(value, digits, MidpointRounding.AwayFromZero);
}
