namespace Lanverex.Domain.Sales;

/// <summary>
/// Lo que entrega el cliente cuando paga en una moneda distinta a la del precio.
/// La aplicación calcula la conversión con la tasa vigente y arma este valor
/// antes de registrar el pago; el dominio no vuelve a convertir.
/// </summary>
/// <param name="Currency">Moneda en que se recibió el pago.</param>
/// <param name="Amount">Cuánto de lo entregado queda aplicado a la venta, en esa moneda.</param>
/// <param name="Tendered">Cuánto se entregó en realidad, en moneda extranjera.</param>
/// <param name="Rate">Tasa que se aplicó al momento del cobro.</param>
/// <param name="RateTypeId">Tipo de tasa de donde salió, para no perder el origen.</param>
/// <param name="ChangeCurrency">Moneda en la que se da el cambio; null cuando no hay cambio en divisa.</param>
/// <param name="ChangeForeign">Lo que se entrega de vuelta en esa moneda; cero cuando no hay cambio.</param>
public sealed record ForeignTender(
    string Currency,
    decimal Amount,
    decimal Tendered,
    decimal Rate,
    Guid? RateTypeId,
    string? ChangeCurrency = null,
    decimal ChangeForeign = 0);
