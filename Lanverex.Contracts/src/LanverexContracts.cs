/*
 * Immutable record types carrying cash-register data: a session with its open and close details
 * and a list of per-method cash counts, plus denomination counts and foreign-currency cash
 * amounts.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

public sealed record ForeignCashDto(
	string Currency,
	string Symbol,
	int Decimals,
	decimal Received,
	decimal ChangeGiven,
	decimal Expected,
	decimal LegalValue
);

/// <summary>One denomination's (coin/note) counted quantity in a cash close.</summary>
public sealed record DenominationCountDto(
	decimal Value,
	int Quantity
)
{
	/// <summary>
	/// Computed on each read, so it always matches Value and Quantity; for example, 0.50 × 4 gives
	/// 2.00.
	/// </summary>
	public decimal Subtotal => Value * Quantity;
}

/// <summary>
/// Difference is passed in by the caller, not computed from Expected and Counted.
/// </summary>
public sealed record CashCountDto(
	PayMethod Method,
	decimal Expected,
	decimal Counted,
	decimal Difference,
	string? Currency = null);

public sealed record CashSessionDto(
	Guid Id,
	Guid RegisterId,
	string RegisterName,
	bool IsOpen,
	string OpenedBy,
	DateTime OpenedUtc,
	decimal OpeningAmount,
	string? ClosedBy,
	DateTime? ClosedUtc,
	string? ZNumber,
	IReadOnlyList<CashCountDto> Counts,
	int? FiscalZNumber = null,
	string? FiscalMachineSerial = null);
