/*
 * Immutable records describing a journal entry and its lines, each line holding separate decimal
 * debit and credit amounts.
 */
namespace Lanverex.Contracts;

public sealed record JournalLineDto(int LineNo, string Account, string AccountName, string? ThirdPartyId, string? ThirdPartyName, string? Detail, decimal Debit, decimal Credit);
public sealed record JournalEntryDto(Guid Id, DateOnly Date, DateTime PostedUtc, string Source, string Voucher, string? Description, decimal Total, IReadOnlyList<JournalLineDto> Lines);
