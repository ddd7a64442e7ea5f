using System.ComponentModel.DataAnnotations;

namespace Lanverex.Contracts;

/// <summary>A draft purchase content: header + detail.</summary>
public sealed record SavePurchaseRequest
{
    public Guid? SupplierId { get; init; }
    public Guid WarehouseId { get; init; }
    public required DateTime DocumentDate { get; init; }
    public int PaymentConditionId { get; init; }
    /// <summary>
    /// Absolute amount, not a percentage. PurchaseMath.Compute rounds it to cents and holds it
    /// between zero and the discounted line sum, so an excess is cut rather than rejected.
    /// </summary>
    public decimal TotalDiscount { get; init; }
    /// <summary>Branch carrier (optional).</summary>
    public Guid? CarrierId { get; init; }
    /// <summary>
    /// Starts empty, never null when left unset. With no lines every line total is zero and no
    /// charge can be spread.
    /// </summary>
    public List<SavePurchaseLineRequest> Lines { get; init; } = [];
    /// <summary>Charges that raise the available cost (freight and the like).</summary>
    public List<SavePurchaseChargeRequest> Charges { get; init; } = [];
    /// <summary>Outgoing taxes retained to the supplier by a fiscal type.</summary>
    public List<SavePurchaseRetentionRequest> Retentions { get; init; } = [];
}

public sealed record SavePurchaseLineRequest
{
    public Guid? ProductId { get; init; }
    /// <summary>
    /// These limits apply only when a validator checks the record; constructing or deserialising it
    /// enforces nothing.
    /// </summary>
    [StringLength(16)]
    public string? ProductCode { get; init; }
    /// <summary>
    /// required makes every initializer set it; [Required] also rejects empty and whitespace-only
    /// text during validation.
    /// </summary>
    [Required, StringLength(200)]
    public required string Description { get; init; }
    /// <summary>
    /// The engine rounds Quantity × UnitCost to cents as gross; zero or negative quantity gives a
    /// unit cost of zero.
    /// </summary>
    public decimal Quantity { get; init; }
    public decimal UnitCost { get; init; }
    /// <summary>
    /// Whole percentage; the engine holds it to 0–100, so 150 acts as a full discount.
    /// </summary>
    public decimal DiscountPercent { get; init; }
    /// <summary>
    /// Whole percentage: 19 means 19 %, since the engine divides by 100.
    /// </summary>
    public decimal TaxPercent { get; init; }
    public Guid TaxRateId { get; init; }
    /// <summary>Surcharge by absolute unit (liquors) — affects the cost base and the revenue of the taxable base.</summary>
    public decimal LiquorTaxPerUnit { get; init; }
    /// <summary>IABA by absolute unit — raises the cost base without base.</summary>
    public decimal SugaryDrinkTaxPerUnit { get; init; }
    /// <summary>Ultra processed foods % — raises the cost base: it IS cost.</summary>
    public decimal UltraProcessedTaxPercent { get; init; }
}

public sealed record SavePurchaseChargeRequest
{
    [Required, StringLength(80)]
    public required string Concept { get; init; }
    /// <summary>
    /// Rounded to cents before its tax is taken. In the engine a charge kept out of cost still
    /// counts in the charges total, the tax, the tax groups and the retention base.
    /// </summary>
    public decimal Amount { get; init; }
    /// <summary>Tax rate applied to the charge (e.g. 19 for VAT). 0 = exempt.</summary>
    public decimal TaxPercent { get; init; }
    /// <summary>Whether they enter the available cost; false = informative memo charge.</summary>
    public bool AddToCost { get; init; } = true;
}

public sealed record SavePurchaseRetentionRequest
{
    public Guid FiscalTypeId { get; init; }
    public decimal Amount { get; init; }
}

/// <summary>Read view of a purchase document.</summary>
public sealed record PurchaseDocumentResponse
{
    public required Guid Id { get; init; }
    public required Guid BranchId { get; init; }
    public bool IsDraft { get; init; }
    public Guid? SupplierId { get; init; }
    public string? SupplierBusinessName { get; init; }
    public required Guid WarehouseId { get; init; }
    public required DateTime DocumentDate { get; init; }
    public int PaymentConditionId { get; init; }
    public decimal NetTotal { get; init; }
    public decimal ExemptTotal { get; init; }
    public decimal TaxTotal { get; init; }
    public decimal DiscountTotal { get; init; }
    public decimal Total { get; init; }
    public decimal Paid { get; init; }
    public decimal Balance { get; init; }
    public string AvailabilityStatus { get; init; } = "NONE";
    /// <summary>Sum of the charges marked as entering the available cost.</summary>
    public decimal ChargesTotal { get; init; }
    /// <summary>Total retained by fiscal types.</summary>
    public decimal RetentionTotal { get; init; }
    /// <summary>Taxes entered as a real cost (without recoverable VAT).</summary>
    public decimal AdditionalTaxesTotal { get; init; }
    /// <summary>What is owed to the supplier: Total - Paid - RetentionTotal.</summary>
    public decimal PayableBalance { get; init; }
    /// <summary>Additional taxes of sale per detail item and totals per tax.</summary>
    public AdditionalTaxesDto? AdditionalTaxes { get; init; }
    /// <summary>
    /// Empty lists, not null, when a reader leaves them unset.
    /// </summary>
    public List<PurchaseLineResponse> Lines { get; init; } = [];
    public List<PurchaseChargeResponse> Charges { get; init; } = [];
    public List<PurchaseRetentionResponse> Retentions { get; init; } = [];
}

public sealed record PurchaseLineResponse(
    Guid Id, Guid? ProductId, string ProductCode, string RefCode,
    string Description, decimal Quantity, decimal UnitCost, decimal DiscountPercent,
    decimal TaxPercent, Guid TaxRateId, decimal NetAmount, decimal TaxAmount, decimal TotalAmount,
    decimal LiquorTaxPerUnit, decimal SugaryDrinkTaxPerUnit, decimal UltraProcessedTaxPercent,
    decimal AdditionalTaxesAmount);

public sealed record PurchaseChargeResponse(
    Guid Id, string Concept, decimal Amount, decimal TaxPercent, bool AddToCost);

public sealed record PurchaseRetentionResponse(
    Guid Id, Guid FiscalTypeId, string FiscalTypeCaption, decimal Amount);

/// <summary>List item of the posted purchases.</summary>
public sealed record PurchaseSummary(
    Guid Id,
    string Number,
    DateTime DocumentDate,
    string SupplierBusinessName,
    decimal Total,
    decimal Paid,
    decimal Balance);

/// <summary>Calculated inquiry for the purchase editor: defaults + the supplier's net services and discounts.</summary>
public sealed record PurchaseEditInfoResponse(
    int PaymentConditionId,
    Guid? CarrierId,
    Guid WarehouseId,
    /// <summary>Supplier services to carry (negative = deduction, positive = charge). Null when there isn't one.</summary>
    decimal? ServicesTotal,
    /// <summary>Global discount from the supplier's tiers. Null when there isn't one.</summary>
    decimal? DiscountTotal);
