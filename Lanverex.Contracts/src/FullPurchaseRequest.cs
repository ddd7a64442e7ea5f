/*
 * Immutable records for submitting a purchase: supplier and invoice details, lines, credit terms,
 * discounts, charges, retentions and payments. Parameters from SupplierId through Lines have no
 * default and must be given; later ones default to false, zero or null.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Pairs a payment method with an amount; FullPurchaseRequest.Payments holds a list of these.
/// </summary>
public sealed record PurchasePaymentDto(PayMethod Method, decimal Amount);

public sealed record FullPurchaseRequest(
    Guid? SupplierId, string? SupplierName, string? SupplierTaxId,
    string? InvoiceReference, string? Notes, Guid? WarehouseId, Guid? PurchaseOrderId,
    IReadOnlyList<FullPurchaseLineInput> Lines, bool OnCredit = false, DateOnly? DueOn = null,
    decimal TotalDiscount = 0, IReadOnlyList<PurchaseChargeInput>? Charges = null, IReadOnlyList<Guid>? RetentionIds = null,
    bool VatAsCost = false, DateOnly? InvoiceDate = null,
    Guid? HeldId = null, IReadOnlyList<ManualRetentionInput>? ManualRetentions = null,
    bool CostsIncludeVat = false, bool PosTicket = false, Guid? OperationKey = null,
    PayMethod? PaidWith = null, string? ControlNumber = null, IReadOnlyList<PurchasePaymentDto>? Payments = null);

public sealed record ManualRetentionInput(RetentionType Kind, string Name, decimal RatePercent, decimal? Base = null);
