namespace Lanverex.Contracts;

/// <summary>Devolución (NC-DV-) o nota de crédito al proveedor (NC-NC-).</summary>
public record PurchaseReturnDto(Guid Id, Guid? PurchaseId, string? PurchaseNumber, Guid? SupplierId,
    string? SupplierName, string? SupplierRUC, DateTime? PurchaseDate, string Number, DateTime TransactionDate,
    string? ManualSequence, decimal SubtotalAmount, decimal DiscountAmount, decimal Tax1Amount,
    decimal Tax2Amount, decimal Tax3Amount, decimal OtherAmount, decimal TotalAmount,
    DateTime CreatedAt, string CreatedByUserEmail);
