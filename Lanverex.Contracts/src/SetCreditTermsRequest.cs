/*
 * Carries an optional price list, a credit limit and an unlimited-credit flag that defaults to
 * false.
 */
using System;

namespace Lanverex.Contracts;

public sealed record SetCreditTermsRequest(
    Guid? PriceListId, decimal CreditLimit, bool UnlimitedCredit = false);
