/*
 * Records for a register's summary status, where RegisterStatusDto can carry an open-shift record
 * and a last-close record, either of which may be null.
 */
using System;

namespace Lanverex.Contracts;

/// <summary>
/// Estado resumen de una caja para la lista del maestro.
/// </summary>
public sealed record RegisterStatusDto(
    Guid RegisterId,
    string Name,
    string BranchName,
    RegisterOpenShiftDto? Open,
    RegisterLastCloseDto? LastClose);

/// <summary>
/// ExpectedCash is its own field, not computed from OpeningAmount and NetTotal in this record.
/// </summary>
public sealed record RegisterOpenShiftDto(
    Guid SessionId,
    string OpenedBy,
    DateTime OpenedUtc,
    decimal OpeningAmount,
    int SalesCount,
    decimal NetTotal,
    decimal ExpectedCash);

/// <summary>
/// ZNumber is held as a string, not a number.
/// </summary>
public sealed record RegisterLastCloseDto(
    Guid SessionId,
    string ZNumber,
    DateTime ClosedUtc,
    string ClosedBy,
    decimal CashDifference);
