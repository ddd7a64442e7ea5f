/*
 * Immutable request payloads for editing an order's header and its items, including adding,
 * changing, voiding, repricing, splitting and moving items.
 */
namespace Lanverex.Contracts;

public sealed record UpdateOrderRequest(
    int Guests,
    string? Notes,
    bool StaggerCourses,
    Guid? WaiterId = null,
    Guid? AuthorizationId = null);

/// <summary>
/// Omitted modifier and half option lists default to null, not to empty lists.
/// </summary>
public sealed record AddOrderItemRequest(
    Guid ProductId,
    decimal Quantity,
    IReadOnlyList<Guid>? ModifierOptionIds = null,
    string? Note = null,
    IReadOnlyList<Guid>? HalfOptionIds = null);

public sealed record UpdateOrderItemRequest(
    decimal Quantity,
    string? Note);

public sealed record VoidItemRequest(
    string Reason,
    Guid? AuthorizationId = null);

public sealed record CourtesyRequest(
    string Reason,
    Guid? AuthorizationId = null);

public sealed record ItemPriceRequest(
    decimal UnitPrice,
    Guid? AuthorizationId = null);

public sealed record SplitItemRequest(
    decimal Quantity);

/// <summary>
/// Both targets are nullable and independent, so one request can carry an order, a table, both or
/// neither.
/// </summary>
public sealed record MoveItemsRequest(
    IReadOnlyList<Guid> ItemIds,
    Guid? TargetOrderId,
    Guid? TargetTableId);
