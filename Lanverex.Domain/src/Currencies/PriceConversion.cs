namespace Lanverex.Domain.Currencies;

using Lanverex.Domain.Common;

/// <summary>
/// Lo necesario para expresar un precio de referencia en la moneda legal. Es un valor, no
/// una entidad. Cuando la moneda de referencia es la legal, no hay nada que convertir y el
/// factor es uno.
/// </summary>
public sealed record PriceConversion(
    string? ReferenceCurrency,
    Guid? RateTypeId,
    decimal Rate,
    RoundingPolicy Rounding,
    bool IsStale = false)
{
    /// <summary>
    /// With no reference currency, ToLegal returns prices unchanged, so rate one is never applied
    /// and the rounding policy is kept but unused.
    /// </summary>
    public static PriceConversion None(RoundingPolicy rounding) =>
        new(null, null, decimal.One, rounding);

    /// <summary>
    /// Only the currency decides; Rate is ignored whenever ReferenceCurrency is null.
    /// </summary>
    public bool Converts => ReferenceCurrency is not null;

    /// <summary>
    /// Lleva un precio de referencia a la moneda legal con la política de redondeo de la conversión.
    /// </summary>
    public decimal ToLegal(decimal referencePrice) =>
        Converts ? CurrencyMath.ToLegal(referencePrice, Rate, Rounding) : referencePrice;
}
