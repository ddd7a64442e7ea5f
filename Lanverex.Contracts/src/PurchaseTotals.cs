/*
 * Immutable records holding a purchase's computed totals, with per-line results, tax groups and
 * retentions; the special-tax totals are summed from the lines on each read.
 */
using System.Collections.Generic;

namespace Lanverex.Contracts;

public sealed record PurchaseTaxGroup(decimal Percent, decimal Base, decimal Tax);

public sealed record PurchaseTotals(
    IReadOnlyList<PurchaseLineResult> Lines,
    decimal Gross,
    decimal LineDiscounts,
    decimal TotalDiscount,
    decimal Subtotal,
    decimal Charges,
    decimal ChargesTax,
    decimal Tax,
    IReadOnlyList<PurchaseTaxGroup> TaxGroups,
    IReadOnlyList<decimal> Retentions,
    decimal RetentionTotal,
    decimal Total,
    decimal Payable)
{
    /// <summary>
    /// Recomputed from Lines on every access, so an empty list gives zero.
    /// </summary>
    public decimal LiquorTax => System.Linq.Enumerable.Sum(Lines, l => l.LiquorTax);
    public decimal SugaryDrinkTax => System.Linq.Enumerable.Sum(Lines, l => l.SugaryDrinkTax);
    public decimal UltraProcessedTax => System.Linq.Enumerable.Sum(Lines, l => l.UltraProcessedTax);
    public decimal AdditionalTaxes => System.Linq.Enumerable.Sum(Lines, l => l.AdditionalTaxes);
    /// <summary>
    /// Adds the charges to the subtotal without any tax; for example, 100 and 10 give 110.
    /// </summary>
    public decimal RetentionBase => Subtotal + Charges;
}
