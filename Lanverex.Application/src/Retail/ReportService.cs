/*
 * Builds on-demand sales summaries and file exports from ledger data read through the injected
 * store, reference data and site scope. SalesAsync checks the actor's permission and resolves a
 * site. Payment-method reports go to ByPaymentMethodAsync. Other groupings bucket the rows from
 * RowsAsync and total each bucket through ToRow. ExportAsync validates the requested table's size,
 * names the file from the title and the business-local time, and hands the rendering to the
 * exporter. PurchaseTaxes is a static helper that splits purchase and return amounts by VAT rate.
 */
using Lanverex.Domain.Customers;
namespace Lanverex.Application.Retail;

using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

/// <summary>Reports built on the fly over the ledger: sales summaries,
/// dashboard KPIs and Excel and PDF exports.</summary>
public sealed partial class ReportService(
    IDataStore data,
    IClock clock,
    ReferenceData reference,
    IReportExporter exporter,
    SiteScope sites)
{
    // The fragments of this class name the injected services each their own way: one field each.
    private IDataStore store => data; private IDataStore _store => data; private IDataStore db => data; private IDataStore _data => data;
    private IClock _clock => clock; private ReferenceData business => reference; private ReferenceData _business => reference;
    private ReferenceData queries => reference; private SiteScope _scope => sites; private SiteScope scopes => sites;
    private SiteScope siteAccess => sites; private SiteScope scopeAccess => sites;

    /// <summary>A finished report, ready to stream. The page exports exactly what it
    /// drew: the engine never runs a second, differently-scoped query.</summary>
    public async Task<(byte[] Bytes, string ContentType, string FileName)> ExportAsync(Actor actor, ExportRequest request, CancellationToken ct = default)
    {
        // Bounds are inclusive: 1 to 40 columns and up to 100,000 rows pass.
        if (request.Columns.Count == 0 || request.Columns.Count > 40)
            throw new AppException(AppErrorKind.Validation, "export.columns", "El reporte debe tener entre 1 y 40 columnas.");
        if (request.Rows.Count > 100_000)
            throw new AppException(AppErrorKind.Validation, "export.rows",
                "El reporte tiene demasiadas filas; acote las fechas o los filtros.");

        var business = await reference.BusinessAsync(ct);
        var now = clock.ToLocal(clock.UtcNow, business.TimeZoneId);
        // When TradeName is null, the legal name heads the document.
        var entityName = business.TradeName ?? business.Name;

        // Non-alphanumeric characters become hyphens and only the outer ones are trimmed. For
        // example, "A & B" becomes "a---b", while accented letters such as "í" are kept.
        var slug = new string(request.Title.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
        // A title made only of symbols yields "reporte-yyyyMMdd-HHmm", stamped in the business
        // time zone.
        var file = $"{(slug.Length == 0 ? "reporte" : slug)}-{now:yyyyMMdd-HHmm}";
        // Only the PDF receives the business logo; every format other than Pdf is rendered as
        // Excel.
        return request.Format == ExportFormat.Pdf
            ? (exporter.Pdf(request, entityName, now, reference.BusinessLogo(business)), "application/pdf", file + ".pdf")
            : (exporter.Excel(request, entityName, now),
               "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", file + ".xlsx");
    }
    public async Task<SalesReportDto> SalesAsync(Actor actor, DateOnly from, DateOnly to, SalesGrouping grouping,
        CancellationToken ct = default, SalesScope? scope = null)
    {
        // The permission is checked before any site or data lookup.
        actor.Require("reports.view");
        var site = await sites.ForSalesAsync(actor, scope, ct);
        var business = await reference.BusinessAsync(ct);
        var tz = business.TimeZoneId;

        // This grouping returns early, without loading rows or categories.
        if (grouping == SalesGrouping.PaymentMethod)
            return await ByPaymentMethodAsync(from, to, tz, site, ct, scope);

        var rows = await RowsAsync(from, to, tz, site, ct, scope);
        // The category map is used only to label Category buckets.
        var categories = (await data.ListAsync(data.Query<Category>(), ct))
            .ToDictionary(c => c.Id, c => c.Name);
        // Rows are grouped on the whole Key/Label tuple, so one product code with two different
        // names forms two buckets.
        List<IGrouping<(string Key, string Label), Row>> buckets;
        switch (grouping)
        {
            case SalesGrouping.Day:
                buckets = [.. rows.GroupBy(r =>
                {
                    // Buckets use the business-local date, not the UTC date. Keys like
                    // "2024-01-05" then sort chronologically as strings.
                    var local = clock.ToLocal(r.IssuedUtc, tz).Date;
                    return (Key: local.ToString("yyyy-MM-dd"), Label: local.ToString("ddd d MMM yyyy"));
                })];
                break;
            case SalesGrouping.Hour:
                buckets = [.. rows.GroupBy(r =>
                {
                    // Sales from all days are merged into one bucket per hour. Zero-padded keys
                    // "00" to "23" keep the ordinal sort in clock order.
                    var h = clock.ToLocal(r.IssuedUtc, tz).Hour;
                    return (Key: h.ToString("00"), Label: $"{h:00}:00 – {h:00}:59");
                })];
                break;
            case SalesGrouping.Product:
                buckets = [.. rows.GroupBy(r => (Key: r.ProductCode, Label: r.ProductCode + " · " + r.ProductName))];
                break;
            case SalesGrouping.Category:
                // A null category gets key "-". An id missing from the map keeps its own key but
                // shares the label "Sin categoría".
                buckets = [.. rows.GroupBy(r => (Key: r.CategoryId?.ToString() ?? "-", Label: r.CategoryId is { } id ? categories.GetValueOrDefault(id, "Sin categoría") : "Sin categoría"))];
                break;
            case SalesGrouping.Cashier:
                buckets = [.. rows.GroupBy(r => (Key: r.Cashier, Label: r.Cashier))];
                break;
            default:
                throw new AppException(AppErrorKind.Validation, "report.grouping", "Agrupación no válida.");
        }

        var items = buckets.Select(g => ToRow(g.Key.Key, g.Key.Label, g)).ToList();
        // Ranking groupings list the largest total first; time groupings follow ascending Key
        // order.
        items = grouping is SalesGrouping.Product or SalesGrouping.Category or SalesGrouping.Cashier
            ? [.. items.OrderByDescending(r => r.Total)]
            : [.. items.OrderBy(r => r.Key)];

        // The total row is computed from all rows, not by adding up the buckets.
        return new SalesReportDto(from, to, grouping, items, ToRow("total", "Total", rows));
    }

    /// <summary>Desglose de compras por tarifa de IVA: base, IVA descontable e IVA
    /// llevado al costo, y lo mismo para las devoluciones.</summary>
    private static List<PurchaseTaxRow> PurchaseTaxes(
        List<PurchaseEntry> purchases,
        List<(PurchaseReturn Ret, PurchaseEntry P)> returns)
    {
        // Extra charges count as taxable lines and carry their document's VatAsCost flag.
        var docLines = purchases.SelectMany(p => p.Lines.Select(l => (Cost: p.VatAsCost, l.TaxPercent, l.Total, l.TaxAmount))
            .Concat(p.Charges.Select(c => (Cost: p.VatAsCost, c.TaxPercent, Total: c.Amount, TaxAmount: c.Tax))));
        // A return without lines becomes one line at its header rate, with base Subtotal +
        // ChargesTotal and tax TaxTotal.
        var retLines = returns.SelectMany(x => x.Ret.Lines.Count > 0
            ? x.Ret.Lines.Select(l => (Cost: x.Ret.VatAsCost, l.TaxPercent, l.Base, l.Tax))
            : [(Cost: x.Ret.VatAsCost, x.Ret.TaxPercent, x.Ret.Subtotal + x.Ret.ChargesTotal, x.Ret.TaxTotal)]);
        // Rates are listed highest first. Example: at 19%, a 100 line taxed 19 and a VAT-as-cost
        // 50 line taxed 9.5 give base 150, deductible 19 and cost VAT 9.5. Rates whose purchase
        // and return bases are both zero are dropped.
        return [.. docLines.Select(d => (d.Cost, d.TaxPercent, d.Total, d.TaxAmount, IsReturn: false))
            .Concat(retLines.Select(r => (r.Cost, r.TaxPercent, Total: r.Base, TaxAmount: r.Tax, IsReturn: true)))
            .GroupBy(x => x.TaxPercent).OrderByDescending(g => g.Key)
            .Select(g => new PurchaseTaxRow(g.Key,
                g.Where(x => !x.IsReturn).Sum(x => x.Total), g.Where(x => !x.IsReturn && !x.Cost).Sum(x => x.TaxAmount), g.Where(x => !x.IsReturn && x.Cost).Sum(x => x.TaxAmount),
                g.Where(x => x.IsReturn).Sum(x => x.Total), g.Where(x => x.IsReturn && !x.Cost).Sum(x => x.TaxAmount), g.Where(x => x.IsReturn && x.Cost).Sum(x => x.TaxAmount)))
            .Where(r => r.Base != 0 || r.ReturnsBase != 0)];
    }

}
