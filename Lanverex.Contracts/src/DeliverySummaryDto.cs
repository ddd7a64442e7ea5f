using System;

namespace Lanverex.Contracts;

/// <summary>Fila del monitor de delivery / al paso.</summary>
public sealed record DeliverySummaryDto(
    Guid Id,
    OrderKind Kind,
    int DailyNumber,
    string? Name,
    string? Phone,
    string? Address,
    string? Reference,
    DateTime? PromisedUtc,
    string? Courier,
    DeliveryState Status,
    OrderState OrderStatus,
    decimal Total,
    decimal Paid,
    int ItemsTotal,
    int ItemsInKitchen,
    int ItemsReady,
    DateTime OpenedUtc,
    string? Waiter);
