/*
 * Builds the retentions report from purchase entries and from returns that carry a retention
 * total, and subtracts each return's retention total so the figures come out net. Each retention
 * on an entry becomes one item. Depending on the query's grouping, items are either summed per
 * supplier, concept, kind and rate, or listed one by one in date order with the reversals mixed
 * in. Both layouts then add a KPI per retention kind and a net total.
 */
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService
{
    // ─── Administrativos: retenciones regulatorias, neteadas por su reversión ─
    private async Task<ReportTable> RetentionsAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var purchases = await PurchasesAsync(c, ct);
        // Returns with a zero retention total are dropped here, so they produce no empty reversal
        // rows.
        var returnsRet = (await ReturnsAsync(c, ct)).Where(r => r.RetentionTotal != 0).ToList();

        // Una fila por retención (entrada × retención); la devolución resta su parte proporcional.
        var items = purchases.SelectMany(p => p.Retentions.Select(r => (e: p, r))).ToList();

        ReportTable t;
        // Any grouping value other than "supplier" falls through to the detailed, date-ordered
        // listing.
        if (c.Q.Grouping == "supplier")
        {
            t = new ReportTable(def.Key, "Retenciones por proveedor y concepto")
                .Text("Proveedor").Text(CountryFormat.Term("id_tributario", "NIT")).Text("Concepto").Text("Tipo").Number("Tarifa %").Money("Base").Money("Valor");
            var rows = items
                .GroupBy(x => (x.e.SupplierName, x.e.SupplierTaxId, x.r.Name, x.r.Kind, x.r.RatePercent))
                .Select(g => (g.Key, Base: g.Sum(x => x.r.Base), Amount: g.Sum(x => x.r.Amount)))
                .Concat(returnsRet.GroupBy(r => (r.SupplierName, r.SupplierTaxId))
                    .Select(g => (Key: (g.Key.SupplierName, g.Key.SupplierTaxId, "Reversión por devoluciones y notas crédito", 0, 0m), Base: 0m, Amount: -g.Sum(r => r.RetentionTotal))))
                .OrderBy(r => r.Key.SupplierName).ThenBy(r => r.Key.Item4 == 0).ThenBy(r => r.Key.Item4).ThenBy(r => r.Key.Item3)
                .ToList();
            foreach (var r in rows)
                t.Row(r.Key.SupplierName, r.Key.SupplierTaxId ?? "", r.Key.Item3, RetentionName(r.Key.Item4), r.Key.Item4 == 0 ? null : r.Key.Item5, r.Base, r.Amount);
            t.Totals("Total", "", "", "", null, rows.Sum(r => r.Base), rows.Sum(r => r.Amount));
        }
        else
        {
            t = new ReportTable(def.Key, def.Title)
                .Date("Fecha").Text("Documento").Text("Factura").Text("Proveedor").Text(CountryFormat.Term("id_tributario", "NIT")).Text("Concepto").Text("Tipo")
                .Number("Tarifa %").Money("Base").Money("Valor");
            var net = items.Select(x => (x.e.OccurredUtc, x.e.Number, Ref: x.e.InvoiceReference ?? "", Sup: x.e.SupplierName, Tax: x.e.SupplierTaxId, Concept: x.r.Name, Kind: x.r.Kind, Rate: (decimal?)x.r.RatePercent, Base: x.r.Base, Amount: x.r.Amount))
                .Concat(returnsRet.Select(r => (r.OccurredUtc, r.Number, Ref: r.PurchaseNumber ?? "", Sup: r.SupplierName, Tax: r.SupplierTaxId, Concept: "Reversión por " + KindName(r.Kind).ToLowerInvariant(), Kind: 0, Rate: (decimal?)null, Base: 0m, Amount: -r.RetentionTotal)))
                .OrderBy(r => r.OccurredUtc)
                .ToList();
            foreach (var n in net)
                t.Row(Local(n.OccurredUtc, c), n.Number, n.Ref, n.Sup, n.Tax ?? "", n.Concept, RetentionName(n.Kind), n.Rate, n.Base, n.Amount);
            // Reversals add nothing to Base and a negative amount to Valor. For example, a 100
            // retention with a 30 reversal totals 70.
            t.Totals(null, "Total", "", "", "", "", "", null, net.Sum(r => r.Base), net.Sum(r => r.Amount));
        }
        foreach (var kind in RetentionTerms.Kinds)
            t.Kpi(RetentionTerms.Name(kind), RetentionTotal(kind, items), ExportColumnKind.Money);
        t.Kpi("Neto a declarar", items.Sum(x => x.r.Amount) - returnsRet.Sum(r => r.RetentionTotal), ExportColumnKind.Money, "accent");
        t.Note("Las devoluciones y notas crédito reversan la parte proporcional de las retenciones.");
        return t;
    }

    /// <summary>
    /// Kind 1's label depends on the current country's FiscalPrinters flag, and any unknown code
    /// shows "Otra".
    /// </summary>
    private static string RetentionName(int kind) => kind switch
    {
        1 => CountryFormat.Current.FiscalPrinters ? "ISLR" : "Fuente",
        2 => "IVA",
        3 => "ICA",
        0 => "Reversión",
        _ => "Otra",
    };
}
