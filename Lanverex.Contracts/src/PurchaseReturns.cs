namespace Lanverex.Contracts;

/// <summary>Devolución (NC-DV-) o nota de crédito al proveedor (NC-NC-).</summary>
public record PurchaseReturnDto(Guid Id, string Number, DateTime OccurredUtc, Guid? PurchaseId, string? PurchaseNumber,
    Guid? SupplierId, string SupplierName, string? SupplierTaxId, ReturnReason Reason, string? Notes,
    string? SupplierCreditNote, decimal Subtotal, decimal Tax, decimal AdditionalTaxes, decimal Retentions,
    decimal Total, ReturnSettlement Settlement, string? Reference, string User, string? AuthorizedBy,
    string? Warehouse, IReadOnlyList<PurchaseReturnLineDto> Lines, ReturnKind Kind, CreditConcept? Concept,
    decimal Charges, decimal TaxPercent);
