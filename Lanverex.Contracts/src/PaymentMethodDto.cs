namespace Lanverex.Contracts;

/// <summary>
/// Una fila de pay_methods SCOPED A LA EMPRESA. Esta lista ES el
/// catálogo de medios de pago: la distribución, el cobro y la caja operan
/// sobre ella. Cada empresa elige cuáles activa.
///
/// Un medio puede cobrarse o pagarse en varias monedas (una fila por cada
/// una). `Currency` indica la moneda de la fila. `ChargesIgtf` es
/// independiente de la moneda: indica si el medio grava IGTF.
///
/// QrUrl y ImageUrl NO son campos: son rutas derivadas de HasQr/QrVersion
/// y HasImage/ImageVersion. Las credenciales del QR nunca viajan en este DTO.
/// </summary>
public sealed record PaymentMethodDto(
    Guid Id,
    string Name,
    PayMethod Kind,
    bool RequiresReference,
    int SortOrder,
    bool IsActive,
    bool IsSystem,
    bool HasImage = false,
    string? ImageVersion = null,
    bool HasQr = false,
    string? QrVersion = null,

    // Sugerencia de electrónico: con SuggestsElectronic prendido, una venta
    // cuyo total alcance ElectronicFromAmount sugiere cobrar con este medio.
    // Un monto en null cuenta como cero.
    bool SuggestsElectronic = false,
    decimal? ElectronicFromAmount = null,

    string? Currency = null,

    // El tipo de tasa con el que este medio convierte, opcional. null es
    // la tasa de siempre.
    Guid? RateTypeId = null,

    // Si este medio grava el IGTF.
    bool ChargesIgtf = false)
{
    // Con el interruptor apagado nunca se sugiere; con el umbral vacío
    // cuenta como cero, así que cualquier total no negativo lo alcanza.
    // >= es inclusivo.
    public bool SuggestsElectronicFor(decimal saleTotal)
        => SuggestsElectronic && saleTotal >= ElectronicFromAmount.GetValueOrDefault();
}
