namespace Lanverex.Contracts;

/// <summary>Un apartado junto con sus líneas y pagos (estado de cuenta).</summary>
public sealed record LayawayDto(
    Guid Id,
    string Number,
    DateTime CreatedUtc,
    Guid CustomerId,
    string CustomerName,
    string? CustomerDocument,
    DateOnly? DueOn,
    LayawayState Status,
    decimal Total,
    decimal Paid,
    decimal Balance,
    string? SaleNumber,
    IReadOnlyList<DocumentLineDto> Lines,
    IReadOnlyList<ReceiptDto> Payments,
    string? RefundGiftCardCode = null);
