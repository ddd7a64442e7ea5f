/*
 * Builds the tax report for a date range. Sales lines in the actor's scope are summed in the data
 * store by tax code, tax kind, percent and sale kind, then folded in memory into one row per tax
 * with sale, return and net columns. Liquor tax gets its own row. Fiscal-status totals net returns
 * against sales. Purchase taxes and retentions come from the same range's purchases.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class ReportService
{
    /// <summary>Informe de Impuestos: desglose por código de impuesto y estatus fiscal.</summary>
    public async Task<TaxReportDto> TaxesAsync(Actor actor, DateOnly from, DateOnly to, bool? electronic, CancellationToken ct)
    {
        // The permission check runs before any data is read.
        actor.Require("reports.view");
        var scope = await scopeAccess.ForAsync(actor, ct);
        var business = await queries.BusinessAsync(ct);
        var sales = SalesInRange(from, to, business.TimeZoneId, scope, data.ReadOnly<Sale>(), null);
        // A null flag keeps every sale in range. True keeps only Electronic sales, and false keeps
        // every other fiscal status.
        var documents = electronic is bool e ? sales.Where(s => (s.FiscalStatus == FiscalStatus.Electronic) == e) : sales;
        // Sale kind is part of the key so that returns stay apart from sales. LiquorLines counts
        // the lines with nonzero liquor tax, which the check below relies on.
        var rows = await data.ListAsync(documents.SelectMany(sale => sale.Lines.Select(l => new { sale.Kind, l.TaxCode, l.TaxKind, l.TaxPercent, l.Base, l.Tax, l.LiquorTax }))
            .GroupBy(x => new { x.TaxCode, x.TaxKind, x.TaxPercent, x.Kind })
            .Select(g => new { g.Key.TaxCode, g.Key.TaxKind, g.Key.TaxPercent, g.Key.Kind, Base = g.Sum(x => x.Base), Tax = g.Sum(x => x.Tax), Liquor = g.Sum(x => x.LiquorTax), LiquorLines = g.Count(x => x.LiquorTax != 0) }), ct);
        // Exempt rows show percent 0. For example, sales with base 100 and tax 19 against returns
        // with base 30 and tax 5.7 give a net of 70 and 13.3. Rows are ordered by type, then
        // highest percent first.
        var byCode = rows.GroupBy(x => (x.TaxCode, x.TaxKind, x.TaxPercent)).Select(g => new TaxReportRow(g.Key.TaxCode, (TaxType)g.Key.TaxKind, (TaxType)g.Key.TaxKind == TaxType.Exempt ? 0 : g.Key.TaxPercent,
                g.Where(x => x.Kind == SaleKind.Sale).Sum(x => x.Base), g.Where(x => x.Kind == SaleKind.Sale).Sum(x => x.Tax),
                g.Where(x => x.Kind == SaleKind.Return).Sum(x => x.Base), g.Where(x => x.Kind == SaleKind.Return).Sum(x => x.Tax),
                g.Where(x => x.Kind == SaleKind.Sale).Sum(x => x.Base) - g.Where(x => x.Kind == SaleKind.Return).Sum(x => x.Base),
                g.Where(x => x.Kind == SaleKind.Sale).Sum(x => x.Tax) - g.Where(x => x.Kind == SaleKind.Return).Sum(x => x.Tax))).OrderBy(r => r.Type).ThenByDescending(r => r.Percent).ToList();
        // The liquor row is added after sorting, so it sits last. It carries its totals in the tax
        // columns and zero in the base columns.
        if (rows.Any(x => x.LiquorLines > 0)) // Licores: impuesto aparte
        {
            var saleLiquor = rows.Where(x => x.Kind == SaleKind.Sale).Sum(x => x.Liquor);
            var returnLiquor = rows.Where(x => x.Kind == SaleKind.Return).Sum(x => x.Liquor);
            byCode.Add(new TaxReportRow("ICL", TaxType.LiquorTax, 0, 0, saleLiquor, 0, returnLiquor, 0, saleLiquor - returnLiquor));
        }
        // This reads sales rather than documents, so the electronic flag does not narrow these
        // totals.
        var byStatus = await data.ListAsync(sales.GroupBy(s => new { s.FiscalStatus, s.Kind })
            .Select(g => new { g.Key.FiscalStatus, g.Key.Kind, Total = g.Sum(s => s.Total) }), ct);
        // Purchases use the same range, time zone, scope and electronic flag.
        var (purchases, returns) = await PurchasesAsync(from, to, business.TimeZoneId, null, scope, electronic, ct);
        return new TaxReportDto(from, to, byCode, Status(FiscalStatus.Internal), Status(FiscalStatus.Electronic), PurchaseTaxes(purchases, returns), RetentionTotals(purchases, returns), electronic);

        // Sales add and returns subtract.
        decimal Status(FiscalStatus fiscalStatus)
            => byStatus.Where(x => x.FiscalStatus == fiscalStatus).Sum(x => (x.Kind == SaleKind.Sale ? 1 : -1) * x.Total);
    }

    /// <summary>Retenciones de las compras del período por tipo, con lo que reversan sus devoluciones.</summary>
    private static List<RetentionTaxRow> RetentionTotals(List<Lanverex.Domain.Inventory.PurchaseEntry> purchases,
        List<(Lanverex.Domain.Inventory.PurchaseReturn R, Lanverex.Domain.Inventory.PurchaseEntry Src)> returns) =>
        [.. purchases.SelectMany(p => p.Retentions).Select(r => (RetentionType)r.Kind)
            .Concat(returns.SelectMany(x => x.Src?.Retentions ?? []).Select(r => (RetentionType)r.Kind))
            .Distinct().Order()
            .Select(k => new RetentionTaxRow(k,
                purchases.SelectMany(p => p.Retentions).Where(r => r.Kind == (int)k).Sum(r => r.Base),
                purchases.SelectMany(p => p.Retentions).Where(r => r.Kind == (int)k).Sum(r => r.Amount),
                returns.Sum(x => Reversed(x.R, x.Src, k))))];
}
