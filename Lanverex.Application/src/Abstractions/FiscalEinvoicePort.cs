namespace Lanverex.Application.Abstractions;

/// <summary>Contribuyente fiscal parametrizado (emisor o receptor). <see cref="DocType"/> es numérico para tolerar la variación por país.</summary>
public sealed record FiscalParty(
    int DocType,
    string Document,
    int? CheckDigit,
    string Name,
    string? Email,
    string? Phone,
    string? Address,
    bool IsFinalConsumer);

/// <summary>Línea de detalle.</summary>
public sealed record FiscalLine(
    int LineNo,
    string Code,
    string Description,
    string UnitCode,
    decimal Quantity,
    decimal UnitPrice,
    decimal Gross,
    decimal Discount,
    decimal Base,
    string TaxCode,
    decimal TaxPercent,
    decimal Tax,
    decimal Total,
    decimal LiquorTax = 0m,
    bool IsCourtesy = false);

/// <summary>Línea de resumen de impuesto.</summary>
public sealed record FiscalTax(string TaxCode, decimal Percent, decimal Base, decimal Amount);

/// <summary>Línea de pago.</summary>
public sealed record FiscalPayment(string MeansCode, string Description, decimal Amount);
