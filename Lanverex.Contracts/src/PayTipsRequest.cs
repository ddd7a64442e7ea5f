/*
 * Requests tip payouts for a date range from one register, each payment an amount for an optional
 * waiter.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

public sealed record TipPaymentInput(Guid? WaiterId, decimal Amount);

public sealed record PayTipsRequest(
    DateOnly From,
    DateOnly To,
    Guid RegisterId,
    IReadOnlyList<TipPaymentInput> Payments);
