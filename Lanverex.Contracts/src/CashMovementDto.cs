/*
 * Immutable records for cash sessions: voiding a movement, totals with their movements, and the
 * counts sent to close a session.
 */
namespace Lanverex.Contracts;

public sealed record CashMovementVoidDto(
    string Reason,
    string User,
    string? AuthorizedBy,
    DateTime VoidedUtc);

public sealed record VoidCashMovementRequest(
    string Reason,
    Guid? AuthorizationId = null);

public sealed record CashMovementsDto(
    decimal OpeningAmount,
    decimal CashIn,
    decimal CashOut,
    IReadOnlyList<CashMovementDto> Movements);

/// <summary>
/// Only counted cash, counted card and notes must be given; the other counts, authorization and
/// fiscal details default to null.
/// </summary>
public sealed record CloseSessionRequest(
    decimal CountedCash,
    decimal CountedCard,
    string? Notes,
    decimal? CountedTransfer = null,
    IReadOnlyList<DenominationCountDto>? Denominations = null,
    Guid? AuthorizationId = null,
    IReadOnlyList<ForeignCountDto>? CountedForeign = null,
    int? FiscalZNumber = null,
    string? FiscalMachineSerial = null);

public sealed record ForeignCountDto(string Currency, decimal Counted);
