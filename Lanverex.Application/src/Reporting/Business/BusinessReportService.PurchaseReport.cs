/*
 * Builds two purchase reports as ReportTable objects: purchases per product net of supplier
 * returns, and a dated list of returns and credit notes. The product report loads purchases and
 * returns and sums the returned quantity and base for each product. It can narrow both sets to one
 * category, then groups purchase lines by product and orders them by purchased base. LineBase and
 * UnitCost use the net cost when it is positive. The returns report filters by the Grouping option
 * and turns enum values into Spanish labels through the switch helpers.
 */
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService
{
    private async Task<ReportTable> PurchasesByProductAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var purchases = await PurchasesAsync(c, ct, true);
        var returns = await ReturnsAsync(c, ct, true);
        // Each line is paired with its purchase so the grouping below can read the supplier of the
        // last line for each product.
        var lines = purchases.SelectMany(p => p.Lines.Select(l => (purchase: p, line: l))).ToList();
        // Holds the total returned quantity and base for each product. A product with returns but
        // no purchase lines stays in this dictionary but gets no row, because rows are built only
        // from lines.
        var returned = returns.SelectMany(r => r.Lines).GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => (qty: g.Sum(l => l.Quantity), baseAmount: g.Sum(l => l.Base)));
        // Product ids come from both sources so the category filter can also test products that
        // were only returned.
        var products = await ProductsAsync(lines.Select(x => x.line.ProductId).Concat(returned.Keys), ct);
        if (c.Q.CategoryId is { } cat)
        {
            // A product missing from the lookup has a null category, so it is dropped whenever a
            // category is set.
            lines = lines.Where(x => products.GetValueOrDefault(x.line.ProductId)?.CategoryId == cat).ToList();
            returned = returned.Where(r => products.GetValueOrDefault(r.Key)?.CategoryId == cat).ToDictionary(r => r.Key, r => r.Value);
        }
        var categories = await CategoryNamesAsync(ct);
        var t = new ReportTable(def.Key, def.Title)
            .Text("Código").Text("Producto").Text("Categoría").Number("Cantidad").Money("Costo promedio")
            .Money("Último costo").Text("Último proveedor").Money("Base comprada")
            .Number("Devuelto").Money("Base devuelta").Money("Base neta");
        // Which line counts as "Last" depends on the order PurchasesAsync returns. That line
        // supplies the code, name, last cost and supplier. ret defaults to (0, 0) when nothing was
        // returned.
        var rows = lines.GroupBy(x => x.line.ProductId)
            .Select(g => new
            {
                l = g.Last().line,
                s = g.Last().purchase.SupplierName,
                qty = g.Sum(x => x.line.Quantity),
                baseAmount = g.Sum(x => LineBase(x.line)),
                ret = returned.GetValueOrDefault(g.Key)
            })
            .OrderByDescending(r => r.baseAmount).ToList();
        // Average cost is base divided by quantity: a base of 150.00 over 3 units gives 50.00. A
        // quantity of zero gives 0 instead of dividing.
        foreach (var r in rows)
            t.Row(r.l.ProductCode, r.l.ProductName, Name(categories, products.GetValueOrDefault(r.l.ProductId)?.CategoryId, "Sin categoría"),
                r.qty, r.qty == 0 ? 0m : r.baseAmount / r.qty, UnitCost(r.l), r.s, r.baseAmount, r.ret.qty, r.ret.baseAmount, r.baseAmount - r.ret.baseAmount);
        // The average and last cost columns total to null, since a sum of unit costs has no
        // meaning.
        t.Totals("", "Total", "", rows.Sum(r => r.qty), null, null, "", rows.Sum(r => r.baseAmount), rows.Sum(r => r.ret.qty), rows.Sum(r => r.ret.baseAmount), rows.Sum(r => r.baseAmount - r.ret.baseAmount));
        t.Kpi("Base neta comprada", rows.Sum(r => r.baseAmount - r.ret.baseAmount), ExportColumnKind.Money)
            .Kpi("Productos", rows.Count, ExportColumnKind.Number)
            .Kpi("Unidades", rows.Sum(r => r.qty), ExportColumnKind.Number)
            .Note("Costos sin IVA, después de descuentos.");
        return t;
    }

    /// <summary>
    /// A NetUnitCost of zero or less falls back to the gross UnitCost.
    /// </summary>
    private static decimal UnitCost(PurchaseEntryLine l) => l.NetUnitCost > 0 ? l.NetUnitCost : l.UnitCost;
    /// <summary>
    /// With a net cost of 12.345 and a quantity of 3, the product 37.035 rounds to 37.04 under the
    /// default to-even midpoint rule. Without a positive net cost, the stored line Total is used.
    /// </summary>
    private static decimal LineBase(PurchaseEntryLine l) => l.NetUnitCost > 0 ? Math.Round(l.NetUnitCost * l.Quantity, 2) : l.Total;

    private async Task<ReportTable> PurchaseReturnsAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var list = await ReturnsAsync(c, ct, false);
        // "return" keeps returns and annulments, and "credit" keeps only credit notes. Any other
        // value keeps everything.
        list = c.Q.Grouping switch
        {
            "return" => list.Where(r => r.Kind != PurchaseReturnKind.CreditNote).ToList(),
            "credit" => list.Where(r => r.Kind == PurchaseReturnKind.CreditNote).ToList(),
            _ => list
        };
        var t = new ReportTable(def.Key, def.Title)
            .Date("Fecha").Text("Número").Text("Tipo").Text("Compra").Text("Proveedor").Text("Motivo o concepto")
            .Text("Nota del proveedor").Money("Base").Money("Impuestos").Money("Retenciones").Money("Total").Text("Se compensó con");
        // A credit note that has a concept shows the concept label. Every other entry shows its
        // reason label.
        foreach (var r in list.OrderBy(r => r.OccurredUtc))
            t.Row(Local(r.OccurredUtc, c), r.Number, KindName(r.Kind), r.PurchaseNumber ?? "", r.SupplierName,
                r.Kind == PurchaseReturnKind.CreditNote && r.Concept is { } concept ? ConceptName(concept) : ReasonName(r.Reason),
                r.SupplierCreditNote ?? "", r.Subtotal + r.ChargesTotal, r.TaxTotal + r.AdditionalTaxTotal, r.RetentionTotal, r.Total, SettlementName(r.Settlement));
        t.Totals(null, "Total", "", "", "", "", "", list.Sum(r => r.Subtotal + r.ChargesTotal), list.Sum(r => r.TaxTotal + r.AdditionalTaxTotal), list.Sum(r => r.RetentionTotal), list.Sum(r => r.Total), "");
        // "IVA reversado" sums only TaxTotal, while the Impuestos column also adds
        // AdditionalTaxTotal.
        t.Kpi("Devoluciones", list.Count(r => r.Kind != PurchaseReturnKind.CreditNote), ExportColumnKind.Number)
            .Kpi("Notas crédito", list.Count(r => r.Kind == PurchaseReturnKind.CreditNote), ExportColumnKind.Number)
            .Kpi("Valor compensado", list.Sum(r => r.Total), ExportColumnKind.Money, "success")
            .Kpi("IVA reversado", list.Sum(r => r.TaxTotal), ExportColumnKind.Money, "danger");
        return t;
    }

    /// <summary>
    /// Any kind other than annulment or credit note is labelled as a return.
    /// </summary>
    private static string KindName(PurchaseReturnKind k) => k switch
    {
        PurchaseReturnKind.Annulment => "Anulación de compra",
        PurchaseReturnKind.CreditNote => "Nota crédito",
        _ => "Devolución"
    };

    private static string ReasonName(PurchaseReturnReason r) => r switch
    {
        PurchaseReturnReason.Damaged => "Mercancía averiada",
        PurchaseReturnReason.Expired => "Vencida",
        PurchaseReturnReason.OrderError => "Error de pedido",
        PurchaseReturnReason.Surplus => "Sobrante",
        _ => "Otro"
    };

    private static string ConceptName(CreditNoteConcept c) => c switch
    {
        CreditNoteConcept.EarlyPayment => "Pronto pago",
        CreditNoteConcept.Rebate => "Rebate por volumen o metas",
        CreditNoteConcept.ConditionalDiscount => "Otro descuento condicionado",
        CreditNoteConcept.CommercialDiscount => "Descuento comercial posterior",
        CreditNoteConcept.PriceAdjustment => "Ajuste de precio",
        _ => "Otro"
    };

    /// <summary>
    /// Any settlement other than cash or transfer is labelled as the supplier's account.
    /// </summary>
    private static string SettlementName(PurchaseReturnSettlement s) => s switch
    {
        PurchaseReturnSettlement.Cash => "Efectivo",
        PurchaseReturnSettlement.Transfer => "Transferencia",
        _ => "Cuenta del proveedor"
    };
}
