/*
 * Carries one cash session report as an immutable positional record: counts, monetary totals,
 * breakdowns by method and by tax, and cash movements.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// The parameters from ReceiptsTotal onward have defaults, so a construction that omits them gets
/// zero totals, Blind as false, and null rather than empty for the optional lists.
/// </summary>
public sealed record CashReportDto(
    bool IsFinal,
    string Number,
    DateTime GeneratedUtc,
    CashSessionDto Session,
    int SalesCount,
    int ReturnsCount,
    decimal Gross,
    decimal Discounts,
    decimal Base,
    decimal Tax,
    decimal NetTotal,
    decimal ReturnsTotal,
    IReadOnlyList<MethodTotalDto> ByMethod,
    IReadOnlyList<TaxTotalDto> ByTax,
    decimal CashIn,
    decimal CashOut,
    decimal ExpectedCash,
    decimal InternalTotal,
    decimal ElectronicTotal,
    IReadOnlyList<CashMovementDto> Movements,
    decimal ReceiptsTotal = 0m,
    IReadOnlyList<MethodNameTotalDto>? ByMethodName = null,
    bool Blind = false,
    int LateSalesCount = 0,
    decimal LateSalesTotal = 0m,
    decimal LateCash = 0m,
    IReadOnlyList<DenominationCountDto>? Denominations = null,
    IReadOnlyList<ForeignCashDto>? ForeignCash = null);
