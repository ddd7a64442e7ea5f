/*
 * One payment entry: method and amount are required, while tendered, card, reference, gift-card,
 * terminal and foreign-currency fields default to null.
 */
namespace Lanverex.Contracts;

public sealed record PaymentInput(PayMethod Method, decimal Amount, decimal? Tendered = null,
    string? CardBrand = null, string? CardLast4 = null, string? ApprovalCode = null,
    Guid? MethodId = null, string? Reference = null, string? GiftCardCode = null, string? TerminalTransactionId = null,
    decimal? ForeignTendered = null, string? ChangeCurrency = null);
