/*
 * Summarizes one session as a row; counted cash and difference are nullable.
 */
namespace Lanverex.Contracts;

public sealed record CashSessionRowDto(
    CashSessionDto Session,
    int SalesCount,
    decimal NetTotal,
    decimal ExpectedCash,
    decimal? CountedCash,
    decimal? CashDifference);
