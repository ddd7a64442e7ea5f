using System;

namespace Lanverex.Contracts;

/// <summary>One row of an order as the POS shows it — a plate of a course.</summary>
public sealed record OrderItemDto(
    Guid Id,
    Guid ProductId,
    string Name,
    decimal Quantity,
    decimal UnitPrice,
    decimal Total,
    string Modifiers,
    string Note,
    CourseKind Course,
    string Station,
    ItemState Status,
    int Round,
    DateTime AddedUtc,
    DateTime? SentUtc,
    DateTime? ReadyUtc,
    bool IsCourtesy,
    string CourtesyReason,
    string VoidReason,
    bool Paid,
    KitchenStepKind KitchenStep = KitchenStepKind.Received);

/// <summary>The arrival is a table, a pickup at the counter or a delivery.</summary>
public sealed record OpenOrderRequest(
    Guid? TableId,
    string TabName,
    int Guests,
    Guid? WaiterId = null,
    OrderKind? Kind = null,
    DeliveryInput? Delivery = null,
    Guid? ReservationId = null,
    bool IgnoreReservation = false,
    string? WaiterPin = null);

/// <summary>Where the delivery goes and when it is promised.</summary>
public sealed record DeliveryInput(string Phone, string? Address, string? Reference, DateTime? PromisedUtc);

/// <summary>The courier who leaves with it.</summary>
public sealed record DispatchRequest(string? Courier);
