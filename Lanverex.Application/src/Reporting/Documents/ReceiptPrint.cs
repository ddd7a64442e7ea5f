/*
 * Immutable record grouping a cash receipt with an optional customer name, customer document,
 * credit balance and layaway, plus a required document frame.
 */
using Lanverex.Contracts;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Reporting.Documents;

public sealed record ReceiptPrint(
    CashReceipt Receipt,
    string? CustomerName,
    string? CustomerDocument,
    decimal? CreditBalance,
    Layaway? Layaway,
    DocumentFrame Frame);
