using Lanverex.Contracts;
using Lanverex.Domain.Sales;

namespace Lanverex.UI.Pos;

/// <summary>Sugerencias de efectivo para la fila de billetes y el numpad móvil, según los billetes del país;
/// el cálculo vive en Domain.Sales.</summary>
public static class PaymentMath
{
    /// <summary>
    /// Bills come from CountryFormat.Current, so suggestions follow the active country; the 5 is
    /// passed to CashSuggestions.For.
    /// </summary>
    public static IReadOnlyList<decimal> Suggest(decimal due)
        => CashSuggestions.For(due, CountryFormat.Current.Bills, 5);
}
