namespace Lanverex.Contracts;

/// <summary>
/// El documento fiscal completo en el modelo de <c>FiscalDocument</c> de la
/// impresora: cliente, líneas con su slot de IVA, cobros, comentarios y, para
/// Notas de crédito, la referencia al documento original.
/// </summary>
public sealed record FiscalDocumentDto(
    Guid SaleId,
    FiscalDocumentKind Kind,
    string? CustomerTaxId,
    string? CustomerName,
    string? CustomerAddress,
    IReadOnlyList<FiscalLineDto> Lines,
    IReadOnlyList<FiscalPaymentDto> Payments,
    decimal Total,
    FiscalReferenceDto? Reference = null,
    IReadOnlyList<string>? Comments = null,
    string? InternalNumber = null);
