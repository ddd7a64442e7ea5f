namespace Lanverex.Contracts;

/// <summary>Línea normalizada para la pantalla del cliente (nombre, cantidad, total).</summary>
public sealed record DisplayLineDto(
    string  Name,
    decimal Quantity,
    string  Unit,
    decimal Total,
    decimal  UnitPrice = 0m,   // Precio unitario con IVA incluido
    decimal  Discount  = 0m,   // Descuento porcentual aplicado (0–100)
    Guid?    LineId    = null  // Identificador de línea SaleItem para highlight al mover cursor
);
