namespace Lanverex.Contracts;

/// <summary>
/// Setear un precio de lista. `Price` nulo o cero → quitar el precio. Va en la
/// moneda del request (= la del catálogo). `MinQuantity` es opcional (escala),
/// default 1. Con moneda extranjera, el gateway convierte y redondea reversible.
/// </summary>
public sealed record SetListPriceRequest(
    Guid ProductId,
    decimal? Price,
    decimal? MinQuantity = null);
