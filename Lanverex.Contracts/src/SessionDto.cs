/*
 * Holds an issued session's token, UTC expiry, user, role, permissions and inactivity minutes.
 * Discount, renewal limit, order-taker flag and country default to zero, null or false when
 * omitted.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

public sealed record SessionDto(
    string Token,
    DateTime ExpiresUtc,
    Guid UserId,
    string DisplayName,
    string Role,
    IReadOnlyList<string> Permissions,
    int InactivityMinutes,
    decimal MaxDiscountPercent = 0,
    DateTime? RenewableUntilUtc = null,
    bool OrderTaker = false,
    CountryInfoDto? Country = null);
