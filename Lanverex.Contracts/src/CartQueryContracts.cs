/*
 * Immutable records carrying cart draft summaries and cart edit requests; they hold data only,
 * with record value equality and no logic.
 */
using System;

namespace Lanverex.Contracts;

public sealed record HeldDraftDto(
    Guid Id,
    string HoldLabel,
    string CustomerName,
    decimal Total,
    int Lines,
    DateTime UpdatedUtc,
    string User);

public sealed record OpenDraftDto(
    Guid Id,
    string Register,
    string User,
    DateTime StartedUtc,
    DateTime UpdatedUtc,
    int Lines,
    decimal Total,
    bool IsMine);

/// <summary>
/// When omitted, Quantity is 1 and PresentationId and UnitPrice are null.
/// </summary>
public sealed record AddItemRequest(
    string Code,
    Guid? ProductId,
    decimal Quantity = 1,
    Guid? PresentationId = null,
    decimal? UnitPrice = null);

/// <summary>
/// Every member defaults to null, so a caller can set any subset.
/// </summary>
public sealed record UpdateLineRequest(
    decimal? Quantity = null,
    decimal? UnitPrice = null,
    DiscountType? DiscountType = null,
    decimal? DiscountValue = null,
    Guid? AuthorizationId = null);

public sealed record TotalDiscountRequest(
    DiscountType Type,
    decimal Value,
    Guid? AuthorizationId = null);

public sealed record ApplyCouponRequest(
    string Code);
