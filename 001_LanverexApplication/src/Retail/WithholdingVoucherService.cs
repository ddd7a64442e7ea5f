using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>
/// El RIF y el IVA por tarifa de una compra, como los piden los libros de compras y de ventas y
/// las constancias de retención.
/// </summary>
public sealed class WithholdingVoucherService
{
    /// <summary>El RIF sin guiones ni espacios, en mayúsculas: «j-12345678-9» da «J123456789».</summary>
    public static string RifPlain(string? document) =>
        new((document ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>El RIF con sus guiones («J-12345678-9»), o «—» si no tiene la forma de un RIF.</summary>
    public static string RifText(string? document)
    {
        var rif = RifPlain(document);
        return rif.Length == 10 && "VEJPGC".Contains(rif[0]) && rif[1..].All(char.IsAsciiDigit)
            ? $"{rif[0]}-{rif[1..9]}-{rif[9]}"
            : "—";
    }

    /// <summary>
    /// La base y el IVA de la compra por tarifa, con el IVA retenido repartido entre las tarifas
    /// según su IVA, y lo que no da derecho a crédito fiscal: las líneas exentas, o toda la compra
    /// cuando su IVA se llevó al costo.
    /// </summary>
    public static (List<VatBreakdownLine> Lines, decimal NonCredit) VatBreakdown(PurchaseEntry p)
    {
        if (p.VatAsCost) return ([], p.Total);
        var withheld = p.Retentions.Where(r => r.Kind == (int)RetentionKind.Vat).Sum(r => r.Amount);
        var taxed = p.Lines.Where(l => l.TaxPercent > 0).GroupBy(l => l.TaxPercent)
            .Select(g => (Rate: g.Key, Base: g.Sum(l => l.Total), Tax: g.Sum(l => l.TaxAmount))).ToList();
        var tax = taxed.Sum(x => x.Tax);
        var lines = taxed.Select(x => new VatBreakdownLine(x.Rate, x.Base, x.Tax,
            tax == 0 ? 0 : Math.Round(withheld * x.Tax / tax, 2))).ToList();
        return (lines, p.Lines.Where(l => l.TaxPercent == 0).Sum(l => l.Total));
    }
}
