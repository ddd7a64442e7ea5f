/*
 * Immutable record of a manual debt entry with its party, amount, date, optional due date and
 * creation details.
 */
namespace Lanverex.Contracts;

public sealed record ManualDebtDto(
    Guid Id,
    string Number,
    ManualDebtKind Kind,
    Guid PartyId,
    string PartyName,
    string PartyDocument,
    decimal Amount,
    DateOnly Date,
    DateOnly? DueOn,
    string Reference,
    string Notes,
    DateTime CreatedUtc,
    string User);
