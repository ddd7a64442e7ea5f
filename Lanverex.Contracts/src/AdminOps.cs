/*
 * Declares immutable positional records for coupon settings and for customer sale and loyalty
 * history rows; they only carry data and have no validation or behaviour of their own.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

// ——————————————————————————————————— coupons ———————————————————————————————————

public sealed record SaveCouponRequest(
    string Code,
    string Name,
    CouponType Kind,
    decimal Value,
    decimal MinPurchase,
    DateOnly? ValidFrom,
    DateOnly? ValidTo,
    int? MaxUses,
    int? MaxUsesPerCustomer,
    bool Stackable,
    bool IsActive,
    IReadOnlyList<Guid>? BranchIds = null);

// ——————————————————————————————————— customers ———————————————————————————————

public sealed record CustomerSaleRow(
    Guid SaleId, string Number, DateTime IssuedUtc,
    bool IsReturn, decimal Total, string Payment);

/// <summary>
/// Each entry carries its own Points amount together with a separate Balance figure, and refers to
/// its Document by a plain string.
/// </summary>
public sealed record LoyaltyRow(
    DateTime OccurredUtc, string Kind, int Points, int Balance, string Document);
