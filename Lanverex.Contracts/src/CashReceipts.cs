/*
 * Declares read-only shapes for ledger and statement views. These cover ledger entries with
 * running balances and their totals, per-document subledger balances with aging fields, and
 * statements built from dated lines.
 */
namespace Lanverex.Contracts;

public sealed record LedgerEntryDto(
    Guid Id,
    DateTimeOffset Date,
    string Entity,
    decimal Debit,
    decimal Credit,
    decimal Balance,
    string Kind,
    Guid SourceId,
    string SourceNumber);

public sealed record LedgerStatement(
    IReadOnlyList<LedgerEntryDto> Entries,
    decimal OpeningBalance,
    decimal ClosingBalance,
    decimal TotalDebit,
    decimal TotalCredit);

/// <summary>
/// Overdue, Expired and DaysPastDue default to 0, false and 0, so a caller can build a row without
/// aging figures.
/// </summary>
public sealed record SubledgerDetailDto(
    LedgerKind Kind,
    Guid EntityId,
    string EntityName,
    string Document,
    string? Reference,
    DateOnly Date,
    DateOnly DueDate,
    decimal Amount,
    decimal CreditNotes,
    decimal Payments,
    decimal Adjustments,
    decimal Balance,
    decimal Overdue=0,
    bool Expired=false,
    int DaysPastDue=0);

public sealed record StatementDto(
    Guid EntityId,
    string EntityName,
    string? Document,
    DateOnly DateFrom,
    DateOnly DateTo,
    decimal OpeningBalance,
    IReadOnlyList<StatementLineDto> Lines);

/// <summary>A balance at a reference moment (cutoff), per account.</summary>
public sealed record BalanceSnapshot(int Account, string Name, decimal Balance);

public sealed record StatementLineDto(DateTimeOffset At, string Document, string Reference, string Detail, decimal Debit, decimal Credit, decimal Balance);
