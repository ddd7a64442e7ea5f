/*
 * Immutable records carrying an accounting close-through date, a reopen-from date, and one year's
 * totals with close and reverse permissions and their blocking reasons.
 */
namespace Lanverex.Contracts;

public sealed record AccountingLockDto(DateOnly? ClosedThrough);

public sealed record ReopenAccountingRequest(DateOnly From);

public sealed record YearCloseDto(
    int Year, decimal Income, decimal Costs, decimal Expenses, decimal Result,
    string? Account, bool Closed, DateTime? ClosedUtc, string? ClosedBy,
    bool CanReverse, string? ReverseBlocked, bool CanClose, string? CloseBlocked);

public sealed record YearCloseRequest(int Year);
