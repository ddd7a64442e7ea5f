namespace Lanverex.Contracts;

/// <summary>
/// Agregado: totales por clave de impuesto (tipo, tasa, base, impuesto y total).
/// </summary>
public sealed record TaxTotalDto(
    string? TaxCode,
    TaxType Type,
    decimal Percent,
    decimal Base,
    decimal Tax,
    decimal Total);
