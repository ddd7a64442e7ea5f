/*
 * One customer's receivable balance, split into not-due and day-range amounts, plus the last
 * payment time.
 */
using System;

namespace Lanverex.Contracts;

public sealed record ReceivableRowDto(
    Guid CustomerId, string Name, string? Document, string? Phone,
    decimal Balance, decimal NotDue,
    decimal Days1To30, decimal Days31To60, decimal Over60,
    DateTime? LastPaymentUtc);
