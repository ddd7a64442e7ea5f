/*
 * Carries one cash receipt as a flat record: number, kind, optional customer or supplier, amounts,
 * void flag and credit.
 */
namespace Lanverex.Contracts;

public sealed record CashReceiptDto(
    Guid Id,
    string Number,
    ReceiptKind Kind,
    Guid? CustomerId,
    Guid? SupplierId,
    string? EntityName,
    DateTimeOffset Date,
    decimal Total,
    decimal Amount,
    string? Description,
    decimal Applied,
    bool Voided,
    decimal Credit);
