namespace Lanverex.Contracts;

/// <summary>Estado de un borrador en memoria (aún no es una venta).</summary>
public sealed record DraftDto(Guid Id, bool IsHeld, string? HoldLabel, DateTime UpdatedUtc,
    Guid CustomerId, string CustomerName, string? CustomerDocument,
    IReadOnlyList<DraftLineDto> Lines, DiscountType TotalDiscountType, decimal TotalDiscountValue,
    decimal Gross, decimal Discount, decimal Base, decimal Tax, decimal Total, decimal ItemCount,
    IReadOnlyList<decimal> CashSuggestions, string? PriceListName = null,
    decimal CustomerCreditAvailable = 0m, string? QuoteNumber = null,
    // Ventas por mesa: null si el pedido no va a consumo en el local.
    Guid? DiningOrderId = null, string? DiningLabel = null,
    decimal LiquorTax = 0m,
    // Cupón aplicado.
    string? CouponCode = null, decimal CouponDiscount = 0m, string? CouponMessage = null,
    // Monto total de descuentos por promociones.
    decimal PromotionDiscount = 0m,
    // Puntos de fidelidad del cliente.
    int CustomerPoints = 0, decimal PointValue = 0m, int PointsMinRedeem = 0,
    // Saldo disponible para pagar con 'Anticipo' en el cobro.
    decimal CustomerAdvanceAvailable = 0m,
    // Ficha del cliente: datos de solo lectura para armar la venta.
    bool CustomerCreditUnlimited = false, decimal CustomerCreditLimit = 0m,
    decimal CustomerBalance = 0m,
    bool CustomerIsFinalConsumer = true,
    // Moneda de referencia y cotización.
    CurrencyInfoDto? ReferenceCurrency = null, decimal ReferenceTotal = 0m,
    decimal PriceRate = 1m, bool PriceRateStale = false,
    Guid? PriceListId = null,
    bool CustomerPending = false);
