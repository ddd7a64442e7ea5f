namespace Lanverex.Contracts;

/// <summary>
/// Una línea de la lista de precios, vista POR MONEDA. `BasePrice` y `ListPrice`
/// son importes en la moneda del request; el server ya aplicó fallback, conversión
/// y redondeo (la lista se renderiza ya convertida).
/// </summary>
public sealed record PriceListItemDto(
    Guid ProductId,
    string Code,
    string Name,
    decimal BasePrice,              // unit_price del producto, en esta moneda
    decimal? ListPrice);            // precio de lista en esta moneda, o null = sin precio
