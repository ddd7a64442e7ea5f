/*
 * Per-payment-method totals of sales, refunds, net and receipts.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Receipts defaults to zero when omitted.
/// </summary>
public sealed record MethodTotalDto(
    PayMethod Method,
    decimal Sales,
    decimal Refunds,
    decimal Net,
    decimal Receipts = 0m);
