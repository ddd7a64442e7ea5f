namespace Lanverex.Contracts;

/// <summary>Una línea de compra disponible para devolver.</summary>
public sealed record ReturnableLineDto(
    int LineNo, Guid ProductId, string? Code, string Name,
    decimal Purchased, decimal Returned, decimal InStock, decimal Available,
    decimal UnitCost, decimal TaxPercent,
    decimal UnitBase, decimal UnitTax, decimal UnitAdditionalTaxes,
    string? LotNumber, bool TracksSerials, IReadOnlyList<string>? Serials);

/// <summary>La compra enriquecida con disponibilidad para el asistente de
/// devolución.</summary>
public sealed record ReturnablePurchaseDto(
    Guid PurchaseId, string? Number, DateTime OccurredUtc,
    Guid? SupplierId, string? SupplierName, string? InvoiceReference, bool OnCredit,
    string? Warehouse, decimal SupplierBalance,
    decimal BaseRetentionRate, decimal TaxRetentionRate,
    IReadOnlyList<ReturnableLineDto> Lines,
    bool Annulled = false, string? AnnulBlocker = null,
    decimal Charges = 0, decimal AnnulTotal = 0);

/// <summary>Una línea a devolver (cantidad y, si aplica, series tomadas).</summary>
public sealed record PurchaseReturnLineInput(
    int LineNo, decimal Quantity, IReadOnlyList<string>? Serials = null);
