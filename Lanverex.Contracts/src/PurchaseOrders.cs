/*
 * Immutable records carry a purchase order and its numbered lines, each order holding its lines in
 * a read-only list.
 */
namespace Lanverex.Contracts;

/// <summary>
/// The presentation fields are optional, and Factor defaults to 1 when it is omitted.
/// </summary>
public sealed record PurchaseOrderLineDto(
    int LineNo, Guid ProductId, string Code, string Name,
    decimal Quantity, decimal UnitCost, decimal Received,
    Guid? PresentationId = null, string? Presentation = null, decimal Factor = 1m);

public sealed record PurchaseOrderDto(
    Guid Id, string Number, Guid SupplierId, string Supplier, string? SupplierEmail,
    Guid WarehouseId, string Warehouse, DateTime CreatedUtc, DateOnly? ExpectedOn,
    string? Notes, PurchaseOrderState Status, decimal Total, string User,
    IReadOnlyList<PurchaseOrderLineDto> Lines);
