/*
 * One courtesy row; sale number and waiter are nullable, cashier is not.
 */
using System;

namespace Lanverex.Contracts;

public sealed record CourtesyRowDto(DateTime IssuedUtc, string? SaleNumber, string Product,
    decimal Quantity, decimal Value, string Reason, string? Waiter, string Cashier);
