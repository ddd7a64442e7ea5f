/*
 * One row of a tip split: an optional waiter's bills, sales, tips, points, share, and paid and
 * pending amounts.
 */
using System;

namespace Lanverex.Contracts;

public sealed record TipShareRow(
    Guid? WaiterId,
    string Name,
    int Bills,
    decimal Sales,
    decimal Tips,
    decimal CashTips,
    decimal OtherTips,
    decimal Points,
    decimal Share,
    decimal Paid,
    decimal Pending);
