/*
 * Request shapes for saving a purchase order with supplier, warehouse, optional date and notes,
 * and item lines.
 */
namespace Lanverex.Contracts;

public sealed record PurchaseOrderLineInput(
    Guid ProductId,
    decimal Quantity,
    decimal UnitCost,
    Guid? PresentationId = null);

public sealed record SavePurchaseOrderRequest(
    Guid SupplierId,
    Guid WarehouseId,
    DateOnly? ExpectedOn,
    string? Notes,
    IReadOnlyList<PurchaseOrderLineInput> Lines);
