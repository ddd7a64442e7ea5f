namespace Lanverex.Contracts;

/// <summary>Per-line input of the money engine; TaxPercent = the line's tax rate.</summary>
/// <remarks>
/// <para>LiquorTaxPerUnit and SugaryDrinkTaxPerUnit: amounts per unit that are added to the
/// cost. UltraProcessedTaxPercent: percentage of the line's base that is added to the cost.</para>
/// </remarks>
public sealed record PurchaseMathLine(
    decimal Quantity, decimal UnitCost, decimal DiscountPercent,
    decimal TaxPercent, decimal LiquorTaxPerUnit = 0m,
    decimal SugaryDrinkTaxPerUnit = 0m, decimal UltraProcessedTaxPercent = 0m);

/// <summary>Outgoing charge to prorate among the lines (like freight). TaxPercent: its own rate (IVA).</summary>
public sealed record PurchaseMathCharge(decimal Amount, decimal TaxPercent, bool AddToCost);

/// <summary>Retention applied to the supplier by a <see cref="RetentionType"/> fiscal type.</summary>
/// <remarks>
/// FixedBase, if not null, overrides the base computation and the minimum base.
/// </remarks>
public sealed record PurchaseMathRetention(
    RetentionType Kind, decimal RatePercent, decimal MinBase, decimal? FixedBase = null);

/// <summary>Result of processing a line of the purchase.</summary>
public sealed record PurchaseLineResult(
    decimal Gross, decimal LineDiscount, decimal GlobalDiscountShare,
    decimal Base, decimal Tax, decimal ChargeShare, decimal UnitCost,
    decimal LiquorTaxAmount = 0m, decimal SugaryDrinkTaxAmount = 0m,
    decimal UltraProcessedTaxAmount = 0m,
    decimal AdditionalTaxes = 0m);

/// <summary>Breakdown of the total tax by tax rate.</summary>
public sealed record PurchaseTaxGroup(decimal Rate, decimal Base, decimal Tax);

/// <summary>Complete result of processing a purchase.</summary>
public sealed record PurchaseTotals(
    IReadOnlyList<PurchaseLineResult> Lines,
    decimal GrossTotal, decimal LineDiscountTotal, decimal GlobalDiscount,
    decimal Base, decimal ChargesTotal, decimal ChargeTaxes, decimal Tax,
    IReadOnlyList<PurchaseTaxGroup> TaxGroups,
    IReadOnlyList<decimal> Retentions, decimal RetentionTotal,
    decimal Total, decimal PayableTotal)
{
    /// <summary>Additional taxes of the document lines.</summary>
    public decimal ImpuestosAdicionales => Lines.Sum(l => l.AdditionalTaxes);
}
