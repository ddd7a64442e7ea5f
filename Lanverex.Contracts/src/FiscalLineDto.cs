namespace Lanverex.Contracts;

/// <summary>Una línea del documento fiscal, con su slot de IVA asignado.</summary>
public sealed record FiscalLineDto(
    string Description,
    decimal Quantity,
    decimal UnitPrice,
    FiscalTaxSlot Tax,
    string? Code = null,
    decimal TaxPercent = 0,
    decimal LineBase = 0,
    decimal LineTax = 0);
