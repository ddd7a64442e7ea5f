namespace Lanverex.Application.Retail;

/// <summary>
/// One VAT rate's slice of a VE booklet — its base, tax and the sum of
/// the retentions applied to it.
/// </summary>
/// <remarks>Basado en (Methodology): wiki/methodologies/libro-ventas-ve.md
/// §3 (the caller computes the base as net − exempt·proportion and the
/// tax via <c>TaxCalculator.SplitAmountInclusive</c>) and
/// <c>wiki/methodologies/fiscal-sales-books.md</c> (the same shape
/// serves the purchases' retention columns on both countries).</remarks>
public sealed record VatBreakdownLine(
    decimal RatePercent, decimal Base, decimal Tax, decimal Withheld);
