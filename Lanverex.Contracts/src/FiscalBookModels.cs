/*
 * Immutable records carry per-rate tax totals for sales, purchases and withholdings; the purchase
 * and retention rows compute their net figures from the stored amounts.
 */
namespace Lanverex.Contracts;
public sealed record TaxReportRow(
    string TaxCode,
    TaxType Type,
    decimal Percent,
    decimal SalesBase,
    decimal SalesTax,
    decimal ReturnsBase,
    decimal ReturnsTax,
    decimal NetBase,
    decimal NetTax);

public sealed record PurchaseTaxRow(
    decimal Percent,
    decimal Base,
    decimal Deductible,
    decimal ToCost,
    decimal ReturnsBase,
    decimal ReturnsDeductible,
    decimal ReturnsToCost)
{
    /// <summary>
    /// Only deductible amounts net out; ToCost figures are ignored, so Deductible 100 with
    /// ReturnsDeductible 30 gives 70.
    /// </summary>
    public decimal NetDeductible => Deductible - ReturnsDeductible;
}

public sealed record RetentionTaxRow(
    RetentionType Kind,
    decimal Base,
    decimal Withheld,
    decimal Reversed)
{
    /// <summary>
    /// Withheld 50 with Reversed 20 gives 30.
    /// </summary>
    public decimal Net => Withheld - Reversed;
}
