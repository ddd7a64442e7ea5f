/*
 * Builds the Venezuelan purchase VAT book as a report table: each purchase adds a positive row and
 * each return or credit note adds a negative row. Purchases get their per-rate base/VAT split,
 * non-creditable amount and withholding from WithholdingVoucherService.VatBreakdown. Returns are
 * linked to their source purchase for its control number and invoice. Rows are collected first,
 * then sorted by date and numbered. Totals, KPIs and notes are then computed from the same
 * collected rows.
 */
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Accounting;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Common;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Business;

/// <summary>Servicio de informes prediseñados (vertical comercio).</summary>
public sealed partial class BusinessReportService
{
    /// <summary>Libro del IVA de compras: lo que se pagó y el IVA soportado.</summary>
    private async Task<ReportTable> PurchaseVatBookAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var purchases = await PurchasesAsync(c, ct, false);
        var returns = await ReturnsAsync(c, ct, false);
        // Distinct ids of the purchases that returns point to, so each source entry is loaded
        // once.
        var sourceIds = returns
            .Where(r => r.PurchaseEntryId.HasValue)
            .Select(r => r.PurchaseEntryId!.Value).Distinct().ToList();
        // Keyed by purchase id for lookup while building the return rows.
        var sources = (await data.ListAsync(data.Query<PurchaseEntry>()
            .Where(p => sourceIds.Contains(p.Id)), ct)).ToDictionary(p => p.Id);
        var purchaseIds = purchases.Select(p => p.Id).ToList();
        // Maps each listed purchase to its VAT withholding voucher number; a second VAT voucher
        // for the same purchase would make ToDictionary throw.
        var vouchers = (await data.ListAsync(data.Query<WithholdingVoucher>()
            .Where(v => v.Kind == WithholdingVoucherKind.Vat
                && purchaseIds.Contains(v.PurchaseEntryId)), ct))
            .ToDictionary(v => v.PurchaseEntryId, v => v.Number);
        // Computed once and reused both for the rate columns and for the purchase rows.
        var breakdown = purchases.ToDictionary(p => p.Id,
            p => WithholdingVoucherService.VatBreakdown(p));
        // Every taxed rate seen in purchases or returns, highest first. For example, purchases at
        // 16 and 8 plus a return at 16 give [16, 8].
        var rates = breakdown.Values.SelectMany(b => b.Lines.Select(l => l.RatePercent))
            .Concat(returns.SelectMany(r => r.Lines)
                .Where(l => l.TaxPercent > 0).Select(l => l.TaxPercent))
            .Distinct().OrderByDescending(r => r).ToList();
        // Misma forma fiscal venezolana que el libro de ventas: RIF del
        // proveedor, concepto de la operación, documento emitido (factura y
        // control), IVA "sin derecho a crédito fiscal" (con su base) y los
        // datos del documento al que afectan las devoluciones.
        var t = new ReportTable(def.Key, def.Title)
            .Number("N.º").Date("Fecha factura").Text("RIF")
            .Text("Proveedor").Text("Tipo").Text("N.º factura")
            .Text("N.º de control").Text("N.º nota de crédito")
            .Text("Factura afectada").Money("Total con IVA")
            .Money("Sin derecho a crédito fiscal");
        // One base/VAT column pair per rate, in the same order F emits the cells.
        foreach (var r in rates)
            t.Money("Base " + RateLabel(r)).Money("IVA " + RateLabel(r));
        t.Money("IVA retenido").Text("Comprobante de retención");

        // Filas en un contenedor intermedio con la fecha de factura: ordenar y
        // totalizar después sigue asociando bien fila, total y sin crédito.
        List<(DateTime date, object[] prefix, decimal total, decimal nonCredit,
            Dictionary<decimal, (decimal b, decimal v)> byRate, decimal withheld, string voucher)> rows = [];
        // The invoice date is used when present, otherwise the local time of the entry. The seven
        // prefix cells fill RIF through the affected-invoice column.
        foreach (var e in purchases)
        {
            var (lines, nonCredit) = breakdown[e.Id];
            rows.Add((
                e.InvoiceDate?.ToDateTime(TimeOnly.MinValue) ?? Local(e.OccurredUtc, c), new object[]
                {
                    WithholdingVoucherService.RifText(e.SupplierTaxId), e.SupplierName,
                    "01-reg", e.InvoiceReference ?? "", e.ControlNumber ?? "", "", ""
                },
                e.Total, nonCredit,
                lines.ToDictionary(l => l.RatePercent, l => (l.Base, l.Tax)),
                lines.Sum(l => l.Withheld),
                vouchers.GetValueOrDefault(e.Id, "")));
        }
        foreach (var r in returns)
        {
            // src is null when the return has no purchase id or that entry was not loaded. The
            // control number is then blank and the affected invoice falls back to PurchaseNumber.
            var src = r.PurchaseEntryId is { } sid
                ? sources.GetValueOrDefault(sid) : null;
            // Amounts are negated so that returns subtract in every column and total.
            var byRate = r.Lines.Where(l => l.TaxPercent > 0)
                .GroupBy(l => l.TaxPercent).ToDictionary(g => g.Key, g => (
                    -g.Sum(l => l.Base), -g.Sum(l => l.Tax)));
            // The value from Reversed is negated into the withheld column. In the next row,
            // zero-rate line bases go to the non-creditable column.
            var id = ReportService.Reversed(r, src, RetentionType.Vat);
            rows.Add((Local(r.OccurredUtc, c), new object[]
            {
                WithholdingVoucherService.RifText(r.SupplierTaxId), r.SupplierName,
                r.Kind == PurchaseReturnKind.CreditNote ? "03-anu" : "02-comp", "",
                src?.ControlNumber ?? "",
                r.SupplierCreditNote ?? r.Number,
                src?.InvoiceReference ?? r.PurchaseNumber ?? ""
            }, -r.Total,
                -r.Lines.Where(l => l.TaxPercent == 0).Sum(l => l.Base),
                byRate, -id, ""));
        }

        // The amount cells of a row: total, non-creditable, a base/VAT pair per rate (empty where
        // the row has none of that rate) and the VAT withheld.
        object?[] F(decimal total, decimal nonCredit, Dictionary<decimal, (decimal b, decimal v)> byRate, decimal withheld) =>
            [total, nonCredit, .. rates.SelectMany(r => byRate.TryGetValue(r, out var x) ? new object?[] { x.b, x.v } : [null, null]), withheld];
        (decimal b, decimal v) BookByRate(IEnumerable<(DateTime date, object[] prefix, decimal total, decimal nonCredit,
            Dictionary<decimal, (decimal b, decimal v)> byRate, decimal withheld, string voucher)> all, decimal rate) =>
            (all.Sum(r => r.byRate.GetValueOrDefault(rate).b), all.Sum(r => r.byRate.GetValueOrDefault(rate).v));

        // OrderBy is stable, so rows on the same date keep purchases ahead of returns.
        var k = 0;
        foreach (var d in rows.OrderBy(r => r.date))
            t.Row([++k, d.date, .. d.prefix, .. F(d.total, d.nonCredit, d.byRate, d.withheld), d.voucher]);

        // GetValueOrDefault inside BookByRate counts (0, 0) for rows without that rate.
        var byRateTot = rates.ToDictionary(rate => rate,
            rate => BookByRate(rows, rate));
        // Nine leading cells line up with the nine descriptive columns; "Total" sits under RIF.
        t.Totals([null, null, "Total", "", "", "", "", "", "",
            .. F(rows.Sum(r => r.total), rows.Sum(r => r.nonCredit),
                byRateTot, rows.Sum(r => r.withheld)), ""]);
        // Built from the per-rate totals only, so zero-rate bases appear under "Sin derecho a
        // crédito" instead.
        t.Kpi("Base imponible", byRateTot.Values.Sum(x => x.b));
        t.Kpi("Crédito fiscal (IVA)", byRateTot.Values.Sum(x => x.v), ExportColumnKind.Money, "accent");
        t.Kpi("Sin derecho a crédito", rows.Sum(r => r.nonCredit));
        t.Kpi("IVA retenido", rows.Sum(r => r.withheld));
        // Counts only purchases; returns take their control number from the source purchase.
        var missing = purchases.Count(p => string.IsNullOrWhiteSpace(p.ControlNumber));
        if (missing > 0)
            t.Note($"{missing} compra{(missing == 1 ? "" : "s")} sin número de control de la factura del proveedor: corríja{(missing == 1 ? "la" : "las")} para completar el libro.");
        t.Note("La fecha es la de la factura del proveedor; las devoluciones y notas de crédito restan.");
        return t;
    }
}
