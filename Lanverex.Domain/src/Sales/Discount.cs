using Lanverex.Domain.Common;

namespace Lanverex.Domain.Sales;

/// <summary>
/// Descuento rico: porcentaje sobre el importe bruto (acotado a 100) o
/// monto fijo (acotado al bruto).
/// </summary>
public readonly record struct Discount(DiscountKind Kind, decimal Value)
{
    /// <summary>
    /// Its kind falls to the default branch of AmountOver, so it always discounts zero.
    /// </summary>
    public static Discount None { get; } = new(DiscountKind.None, 0m);

    /// <summary>
    /// Rejects negative values and percents above 100; a fixed amount above the gross passes here
    /// and is capped in AmountOver instead.
    /// </summary>
    public void Validate()
    {
        if (Value < 0)
            throw new DomainException("discount.negative", "El descuento no puede ser negativo.");
        if (Kind == DiscountKind.Percent && Value > 100)
            throw new DomainException("discount.percent_range", "El descuento no puede superar el 100 %.");
    }

    /// <summary>Importe descontado sobre el bruto indicado (siempre ≤ bruto).</summary>
    public decimal AmountOver(decimal gross, RoundingPolicy policy) => Kind switch
    {
        DiscountKind.Percent => policy.Round(gross * Value / 100m),
        DiscountKind.Amount => Math.Min(policy.Round(Value), gross),
        _ => 0m,
    };
}
