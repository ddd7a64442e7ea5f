/*
 * Record pairing a payment method, taken from the sales namespace, with an amount.
 */
using Lanverex.Domain.Sales;

namespace Lanverex.Domain.Inventory;

public sealed record PurchasePayment(PaymentMethod Method, decimal Amount);
