/*
 * Flat record of a manual receivable or payable: number, counterparty, date, amount, account and
 * amount settled.
 */
namespace Lanverex.Contracts;

public sealed record ManualDebtDto(
    Guid Id,
    string Number,
    ManualDebtKind Kind,
    Guid? CustomerId,
    Guid? SupplierId,
    string? EntityName,
    DateTimeOffset Date,
    decimal Amount,
    string? Description,
    Guid AccountId,
    string? AccountName,
    decimal Settled);
