namespace Lanverex.Contracts;

/// <summary>
/// ProductId and ProductName are nullable, so a returned line is not always tied to a catalog
/// product.
/// </summary>
public record PurchaseReturnLineDto(decimal Qty, int UnitOfMeasure, decimal UtilityInPut,
    decimal CostInput, decimal DiscountPerUnit, decimal Tax1Pct, Guid? ProductId, string? ProductName, bool IsStocked);

/// <summary>Devolución (NC-DV-) o nota de crédito al proveedor (NC-NC-).</summary>
public record PurchaseReturnDto(Guid Id, Guid? PurchaseId, string? PurchaseNumber, Guid? SupplierId,
    string? SupplierName, string? SupplierRUC, DateTime? PurchaseDate, string Number, DateTime TransactionDate,
    string? ManualSequence, decimal SubtotalAmount, decimal DiscountAmount, decimal Tax1Amount,
    decimal Tax2Amount, decimal Tax3Amount, decimal OtherAmount, decimal TotalAmount,
    DateTime CreatedAt, string CreatedByUserEmail);
