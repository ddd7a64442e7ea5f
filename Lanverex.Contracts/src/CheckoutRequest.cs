/*
 * Immutable checkout payload: only the payment list is required, and every other field has a
 * default.
 */
namespace Lanverex.Contracts;

public sealed record CheckoutRequest(
    IReadOnlyList<PaymentInput> Payments,
    ExchangeInput? Exchange = null,
    bool? SendToDian = null,
    bool AsInvoice = false,
    decimal Tip = 0m,
    Guid? SellerId = null,
    Guid? OperationKey = null);
