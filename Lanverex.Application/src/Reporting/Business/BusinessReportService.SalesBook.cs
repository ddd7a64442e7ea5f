/*
 * Builds the sales book as a report table from the period's sales. The sales are loaded in issue
 * order, and each is matched with its fiscal device, digital printer or free-form document and
 * with the number of any original sale, giving BookSale rows. The money columns depend on which
 * positive tax rates occur, with one base and tax pair per rate. Rows are collected with their
 * local date, optionally folding anonymous sales into daily summaries, then sorted and numbered,
 * and the table ends with totals, KPIs and notes.
 */
namespace Lanverex.Application.Reporting.Business;

using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Sales;
using System.Linq.Expressions;

public sealed partial class BusinessReportService {
    private async Task<ReportTable> SalesBookAsync(Ctx c, ReportDefinition def, CancellationToken ct) {
        List<Sale> sales = (await this.SalesAsync(c, ct, false, false))
            .OrderBy(s => s.IssuedUtc)
            .ToList();

        // The sale ids and the ids of their original sales, deduplicated, scope the three document
        // queries below.
        List<Guid> ids = sales.Select(s => s.Id)
            .Concat(sales.Where(s => s.OriginalSaleId is not null)
                         .Select(s => s.OriginalSaleId!.Value))
            .Distinct()
            .ToList();
        // ToDictionary keys on SaleId and throws if two documents of the same kind share one.
        Dictionary<Guid, FiscalDeviceDocument> device =
            (await data.ListAsync(data.Query<FiscalDeviceDocument>().Where(d => ids.Contains(d.SaleId)), ct))
            .ToDictionary(d => d.SaleId);
        Dictionary<Guid, DigitalPrinterDocument> digital =
            (await data.ListAsync(data.Query<DigitalPrinterDocument>().Where(d => ids.Contains(d.SaleId)), ct))
            .ToDictionary(d => d.SaleId);
        Dictionary<Guid, FreeFormDocument> free =
            (await data.ListAsync(data.Query<FreeFormDocument>().Where(d => ids.Contains(d.SaleId)), ct))
            .ToDictionary(d => d.SaleId);

        List<Guid> originalIds = sales.Where(s => s.OriginalSaleId is not null)
                                      .Select(s => s.OriginalSaleId!.Value)
                                      .Distinct()
                                      .ToList();
        // Only the original sale's number is fetched, for the Factura afectada column.
        Dictionary<Guid, string> originals = (await data.ListAsync(
                data.Query<Sale>().Where(s => originalIds.Contains(s.Id))
                    .Select(s => new { s.Id, Number = s.Number }), ct))
            .ToDictionary(s => s.Id, s => s.Number);

        // A voyager without a fiscal printer can yield none of these numbers; mark the row, not guess.
        string Known(string? value, Document d) => value ?? (d.Voyager ? "sin máquina" : "");

        List<BookSale> rows = sales.Select(s => {
            Document d = Document.For(s);
            string voyager = s.VoyagerRegister();
            device.TryGetValue(s.Id, out var fd);
            // The control number comes from the fiscal device document first, then the digital
            // printer serial, then the free-form serial. An original id missing from the loaded
            // numbers leaves the original null.
            return new BookSale(d, voyager, s.Sign,
                Known(fd?.Control ?? (digital.TryGetValue(s.Id, out var dd) ? dd.Serial
                                  : free.TryGetValue(s.Id, out var ff) ? ff.Serial : null), d),
                original: s.OriginalSaleId is { } oid && originals.TryGetValue(oid, out var orig) ? orig : null);
        }).ToList();

        // Every rate charged contributes its own base and tax.
        List<decimal> rates = sales.SelectMany(s => s.Lines).Where(l => l.TaxPercent > 0)
                                   .Select(l => l.TaxPercent).Distinct().OrderByDescending(r => r).ToList();

        ReportTable report = new ReportTable(def.Key, def.Title)
            .Number("N.º").Date("Fecha").Text("RIF o cédula").Text("Nombre o razón social").Text("Tipo")
            .Text("N.º factura").Text("N.º de control").Text("N.º nota de crédito").Text("Factura afectada")
            .Text("Reporte Z").Money("Total con IVA").Money("Exentas, exoneradas y no sujetas");
        // Rates run in descending order, so lines at 16 and 8 give the columns Base and IVA for
        // 16, then Base and IVA for 8.
        foreach (decimal rate in rates) {
            report.Money("Base " + RateLabel(rate)).Money("IVA " + RateLabel(rate));
        }
        report.Money("IGTF percibido");

        int n = 0;
        // A summary replaces the individual rows of plain customers, which is the whole point on the
        // day that generates hundreds of them.
        bool summarised = c.Q.Grouping == "summary";
        // One list of dated rows; they are numbered only once sorted by date.
        List<(DateTime When, object?[] Row)> lines = (summarised ? rows.Where(r => r.Sale.Kind != SaleKind.Sale || IsTaxpayer(r.Sale.CustomerDocument)).ToList() : rows)
            .Select(r => (Local(r.Sale.IssuedUtc, c), (object?[])[
                r.Sale.CustomerDocument, r.Sale.CustomerName,
                Document.Label(r.Sale.Kind), r.Document, r.Control, r.Note,
                r.Original, r.Z,
                .. Perceived([r.Sale])
            ])).ToList();

        // A plain customer is anonymous: one line per day speaks for every invoice the machine printed,
        // with the range they cover.
        if (summarised) {
            // The day comes from the local issue time, and each register gets its own summary line,
            // so two registers on the same day give two lines.
            foreach (IGrouping<(DateOnly Day, Guid Register), BookSale> group in rows.Where(r => r.Sale.Kind == SaleKind.Sale && !IsTaxpayer(r.Sale.CustomerDocument))
                                                                .GroupBy(r => (LocalDay(r.Sale.IssuedUtc, c), r.Sale.RegisterId))) {
                List<BookSale> day = group.OrderBy(r => r.Sale.IssuedUtc).ToList();
                // Documents are in issue-time order, so a day whose first invoice is 120 and last
                // is 135 shows "120 al 135", and a single invoice shows just its own number.
                string range = day.Count == 1 ? day[0].Document : day[0].Document + " al " + day[day.Count - 1].Document;
                // At 23:59 of that day, the summary sorts after the rows issued earlier that day.
                // Because OrderBy is stable and the summary was added later, it also stays after a
                // row issued at exactly 23:59.
                lines.Add((group.Key.Day.ToDateTime(new TimeOnly(23, 59)), [
                    "", $"Resumen diario de ventas a no contribuyentes ({day.Count} facturas)", "01-reg", range,
                    day[0].Control, "", "",
                    string.Join(", ", day.Select(d => d.Z).Where(z => z is not null).Distinct()),
                    .. Perceived(day.Select(d => d.Sale))
                ]));
            }
        }
        foreach ((DateTime when, object?[] line) in lines.OrderBy(l => l.When)) {
            // Each line gets the running number and its date in front, making ten leading cells.
            // The Totals row uses the same count before its money cells.
            report.Row([(object?)++n, when, .. line]);
        }
        // Totals run over every sale, so they are the same whether or not rows are summarised.
        report.Totals([null, null, "Total", "", "", "", "", "", "", "", .. Perceived(sales)]);

        // The declaration's money in one line: base, the debit and what stayed out of it.
        report.Kpi("Base imponible", sales.Sum(s => s.Sign * s.Lines.Where(l => l.TaxPercent > 0).Sum(l => l.Base)), ExportColumnKind.Money, "");
        // Each KPI multiplies a sale's amounts by its Sign. The tax debit adds the tax of every
        // line, whatever its rate.
        report.Kpi("Débito fiscal (IVA)", sales.Sum(s => s.Sign * s.Lines.Sum(l => l.Tax)), ExportColumnKind.Money, "accent");
        // Only lines at exactly zero percent count as exempt, while the base figure takes only
        // positive rates.
        report.Kpi("Exentas y no sujetas", sales.Sum(s => s.Sign * s.Lines.Where(l => l.TaxPercent == 0).Sum(l => l.Base)), ExportColumnKind.Money, "");
        report.Kpi("IGTF percibido", sales.Sum(s => s.Sign * s.IgtfAmount), ExportColumnKind.Money, "");

        // A sale counts here when none of the three document kinds was found for its own id.
        int withoutDocument = sales.Count(s => !device.ContainsKey(s.Id) && !digital.ContainsKey(s.Id) && !free.ContainsKey(s.Id));
        if (withoutDocument > 0) {
            // With one such sale the note reads "1 documento … salió"; with three it reads "3
            // documentos … salieron".
            report.Note($"{withoutDocument} documento{(withoutDocument == 1 ? "" : "s")} del periodo " +
                        $"{(withoutDocument == 1 ? "salió" : "salieron")} en una caja sin documento fiscal " +
                        "(sin impresora fiscal, imprenta digital ni forma libre): no tiene número de control.");
        }
        report.Note("Contribuyente es quien se identificó con RIF; los demás compradores son no contribuyentes.");
        return report;
    }
}
