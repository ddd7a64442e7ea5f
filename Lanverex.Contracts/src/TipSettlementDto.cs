/*
 * Reports a tip settlement for a date range: tip totals, kitchen percent and share, per-row
 * shares, and paid and pending sums.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

public sealed record TipSettlementDto(
    DateOnly From,
    DateOnly To,
    TipSplitKind Split,
    decimal KitchenPercent,
    decimal TotalTips,
    decimal CashTips,
    decimal OtherTips,
    decimal KitchenShare,
    IReadOnlyList<TipShareRow> Rows,
    decimal TotalPaid,
    decimal TotalPending);
