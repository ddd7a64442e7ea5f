namespace Lanverex.Contracts;

/// <summary>
/// Estado de la pantalla del cliente (CDS) en todos los modos.
///
///   Gross     → total bruto sin descuento
///   Discount  → importe total de descuento aplicado
///   Tax       → IVA total de la venta
///   ItemCount → número de líneas del ticket
///   CustomerName → nombre del cliente actual (vacío si sin cliente)
///   Highlight → índice de fila a resaltar (-1 = ninguna)
///
/// Los campos adicionales tienen valores por defecto.
/// </summary>
public sealed record CustomerDisplayDto(
    IReadOnlyList<DisplayLineDto> Lines,
    decimal Total,
    decimal? Paid,
    decimal? Change,
    string? Message,
    DateTime UpdatedUtc,
    decimal Gross       = 0m,   // Bruto sin descuentos
    decimal Discount    = 0m,   // Descuento aplicado
    decimal Tax         = 0m,   // IVA total
    decimal ItemCount   = 0m,   // Nº líneas
    string? CustomerName = null,// Cliente actual
    int Highlight       = -1    // Fila activa (-1 = sin highlight)
);
