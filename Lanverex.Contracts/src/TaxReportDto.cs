using System.Collections.Generic;
using System.Linq;

namespace Lanverex.Contracts;

/// <summary>
/// Tax regulation report for a period.
///
/// Rows carry the sale taxes (Type ∈ {Iva, Inc, LiquorTax}); Purchases carry
/// the deductible taxes and Retentions the withheld amounts.
/// </summary>
public sealed record TaxReportDto(
    System.DateOnly From,
    System.DateOnly To,
    IReadOnlyList<TaxReportRow> Rows,
    decimal InternalTotal,
    decimal ElectronicTotal,
    IReadOnlyList<PurchaseTaxRow>? Purchases = null,
    IReadOnlyList<RetentionTaxRow>? Retentions = null,
    bool?  Electronic = null)
{
    /// <summary>IVA generado en ventas.</summary>
    public decimal VatGenerated  => Rows.Where(r => r.Type == TaxType.Iva).Sum(r => r.NetTax);

    /// <summary>IVA descontable en compras.</summary>
    public decimal VatDeductible => (Purchases ?? System.Array.Empty<PurchaseTaxRow>()).Sum(p => p.NetDeductible);

    /// <summary>IVA por pagar: generado menos descontable.</summary>
    public decimal    VatPayable => VatGenerated - VatDeductible;
    /// <summary>Impuesto al consumo recaudado en ventas.</summary>
    public decimal ConsumptionTax => Rows.Where(r => r.Type == TaxType.Inc).Sum(r => r.NetTax);
    /// <summary>Impuesto al licor.</summary>
    public decimal    LiquorTax => Rows.Where(r => r.Type == TaxType.LiquorTax).Sum(r => r.NetTax);
    /// <summary>Retenciones nacionales: todas excepto ICA.</summary>
    public decimal NationalRetentions => (Retentions ?? System.Array.Empty<RetentionTaxRow>()).Where(r => r.Kind != RetentionType.Ica).Sum(r => r.Net);
    /// <summary>ICA retenido.</summary>
    public decimal    IcaRetentions => (Retentions ?? System.Array.Empty<RetentionTaxRow>()).Where(r => r.Kind == RetentionType.Ica   ).Sum(r => r.Net);
}
