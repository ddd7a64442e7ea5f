using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class ReportService
{
    /// <summary>Informe de Impuestos: desglose por código de impuesto y estatus fiscal.</summary>
    public async Task<TaxReportDto> TaxReportAsync(Actor actor, DateOnly from, DateOnly to, bool? electronic, CancellationToken ct)
    {
        actor.Require("reports.view");
        var scope = await scopeAccess.ForAsync(actor, ct);
        var business = await queries.BusinessAsync(ct);
        var sales = SalesInRange(from, to, business.TimeZoneId, scope, data.ReadOnly<Sale>(), null);
        // A null filter keeps every sale. True keeps only Electronic documents, and false keeps
        // every other fiscal status.
        var documents = electronic is bool e ? sales.Where(s => (s.FiscalStatus == FiscalStatus.Electronic) == e) : sales;
        var rows = await data.ListAsync(documents.SelectMany(sale => sale.Lines.Select(l => new { sale.Kind, l.TaxCode, l.TaxKind, l.TaxPercent, l.Base, l.Tax, l.LiquorTax }))
            .GroupBy(x => new { x.TaxCode, x.TaxKind, x.TaxPercent, x.Kind })
            .Select(g => new { g.Key.TaxCode, g.Key.TaxKind, g.Key.TaxPercent, g.Key.Kind, Base = g.Sum(x => x.Base), Tax = g.Sum(x => x.Tax), Liquor = g.Sum(x => x.LiquorTax), LiquorLines = g.Count(x => x.LiquorTax != 0) }), ct);
        // Exempt rows report a zero rate whatever percent is stored. Sorting happens before the
        // liquor row is appended, so that row always comes last.
        var byCode = rows.GroupBy(x => (x.TaxCode, x.TaxKind, x.TaxPercent)).Select(g => new TaxReportRow(g.Key.TaxCode, MapTaxType(g.Key.TaxKind), MapTaxType(g.Key.TaxKind) == TaxType.Exempt ? 0 : g.Key.TaxPercent,
                g.Where(x => x.Kind == SaleKind.Sale).Sum(x => x.Base), g.Where(x => x.Kind == SaleKind.Sale).Sum(x => x.Tax),
                g.Where(x => x.Kind == SaleKind.Return).Sum(x => x.Base), g.Where(x => x.Kind == SaleKind.Return).Sum(x => x.Tax),
                g.Sum(x => x.Base) - g.Sum(x => x.Tax))).OrderBy(r => r.Type).ThenByDescending(r => r.Percent).ToList();
        if (rows.Any(x => x.LiquorLines > 0)) // Licores: impuesto aparte
        {
            var saleLiquor = rows.Where(x => x.Kind == SaleKind.Sale).Sum(x => x.Liquor);
            var returnLiquor = rows.Where(x => x.Kind == SaleKind.Return).Sum(x => x.Liquor);
            // Liquor amounts go in the tax columns with zero base. For example, sales of 50 and
            // returns of 8 give a net of 42.
            byCode.Add(new TaxReportRow("ICL", TaxType.Liquor, 0, 0, saleLiquor, 0, returnLiquor, 0, saleLiquor - returnLiquor));
        }
        // This uses the unfiltered sales, so status totals ignore the electronic filter.
        var byStatus = await data.ListAsync(sales.GroupBy(s => new { s.FiscalStatus, s.Kind })
            .Select(g => new { g.Key.FiscalStatus, g.Key.Kind, Total = g.Sum(s => s.Total) }), ct);
        var (purchases, returns) = await PurchaseDocumentsAsync(from, to, business.TimeZoneId, electronic, ct, null, scope);
        return new TaxReportDto(from, to, byCode, Status(FiscalStatus.Internal), Status(FiscalStatus.Electronic), PurchaseTaxes(purchases, returns), RetentionTotals(purchases, returns), electronic);

        // The Sale row comes before Return. A kind present under either status also appears for
        // the other, with a total of 0.
        IReadOnlyList<TaxStatusRow> Status(FiscalStatus fiscalStatus)
            => byStatus.GroupBy(g => g.Kind == SaleKind.Sale).OrderByDescending(g => g.Key).Select(g => new TaxStatusRow(fiscalStatus, g.Key ? SaleKind.Sale : SaleKind.Return,
                g.Where(x => x.FiscalStatus == fiscalStatus).Sum(x => x.Total), 0)).ToList();
    }
}
