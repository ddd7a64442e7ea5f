using Lanverex.Domain.Common;

namespace Lanverex.Domain.Currencies;

/// <summary>
/// Conversión entre la moneda del país y una moneda de referencia. Toda la aritmética es con
/// <see cref="decimal"/>. La tasa es moneda legal por unidad de moneda extranjera.
/// </summary>
public static class CurrencyMath
{
    /// <summary>Valor de la moneda extranjera expresado en moneda legal.</summary>
    public static decimal ToLegal(decimal foreignAmount, decimal rate, RoundingPolicy legal)
    {
        RequireRate(rate);
        // The legal amount is rounded by the legal currency's policy, not by a decimal count.
        return legal.Round(foreignAmount * rate);
    }

    /// <summary>Moneda extranjera equivalente a un valor en moneda legal.</summary>
    public static decimal FromLegal(decimal legalAmount, decimal rate, int foreignDecimals)
    {
        RequireRate(rate);
        // Rounds half away from zero. At a rate of 3,950 and 2 decimals, 100,100 gives 25.3417…
        // and returns 25.34.
        return Math.Round(legalAmount / rate, foreignDecimals, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Cuánto hay que pagar en moneda extranjera. Se redondea hacia arriba a la unidad menor de
    /// la moneda extranjera, para nunca cobrar menos de la deuda.
    /// </summary>
    public static decimal DueIn(decimal legalDue, decimal rate, int foreignDecimals)
    {
        RequireRate(rate);
        // The rate is checked first, so a bad rate throws even when nothing is owed. Zero or a
        // negative due returns 0.
        if (legalDue <= 0) return 0m;

        // Math.Pow works in double; powers of ten from 0 to 4 convert to decimal exactly. With the
        // same 100,100 at 3,950 and 2 decimals, 2534.17… rounds up to 2535, so the result is 25.35
        // where FromLegal gives 25.34.
        var step = (decimal)Math.Pow(10, foreignDecimals);
        return Math.Ceiling(legalDue / rate * step) / step;
    }

    private static void RequireRate(decimal rate)
    {
        if (rate <= 0) throw new DomainException("rate.value", "La tasa debe ser mayor que cero.");
    }
}
