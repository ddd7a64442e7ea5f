/*
 * One purchase-return line as data: quantity, unit, costs, discount, tax, product.
 */
namespace Lanverex.Contracts;

public record PurchaseReturnLineDto(decimal Qty, int UnitOfMeasure, decimal UtilityInPut,
    decimal CostInput, decimal DiscountPerUnit, decimal Tax1Pct, Guid? ProductId, string? ProductName, bool IsStocked);
