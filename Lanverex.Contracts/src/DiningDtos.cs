/*
 * Immutable records describing a dining order, a request to set its customer, and delivery
 * details, which an order can optionally nest.
 */
namespace Lanverex.Contracts;

/// <summary>
/// The trailing parameters default to null, so an order can be built without delivery, customer or
/// price list details.
/// </summary>
public sealed record DiningOrderDto(
    Guid Id,
    OrderKind Kind,
    int DailyNumber,
    string Label,
    IReadOnlyList<Guid> TableIds,
    string TabName,
    int Guests,
    Guid WaiterId,
    string WaiterName,
    OrderState Status,
    DateTime OpenedUtc,
    bool StaggerCourses,
    string Notes,
    IReadOnlyList<OrderItemDto> Items,
    decimal Total,
    decimal Paid,
    decimal SuggestedTipPercent,
    DeliveryDto? Delivery = null,
    Guid? CustomerId = null,
    string? CustomerName = null,
    string? CustomerDocument = null,
    Guid? PriceListId = null,
    string? PriceListName = null);

public sealed record SetOrderCustomerRequest(Guid? CustomerId);

/// <summary>
/// Promised, dispatched and delivered times are nullable, so a delivery can be represented before
/// they are known.
/// </summary>
public sealed record DeliveryDto(
    string Phone,
    string Address,
    string? Reference,
    DateTime? PromisedUtc,
    string? Courier,
    DeliveryState Status,
    DateTime? DispatchedUtc,
    DateTime? DeliveredUtc);
