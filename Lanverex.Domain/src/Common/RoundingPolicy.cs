namespace Lanverex.Domain.Common;

/// <summary>
/// Cómo redondea la moneda legal: decimales, regla del punto medio y la menor denominación en
/// efectivo (p. ej. $50 en Colombia; 0 = sin redondeo de efectivo).
/// </summary>
public sealed record RoundingPolicy(int Decimals, MidpointRounding Mode, decimal CashIncrement)
{
    public decimal Round(decimal amount) => Math.Round(amount, Decimals, Mode);
}
