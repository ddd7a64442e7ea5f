/*
 * Builds two sales reports from the same flattened sale lines: one row per product, and one row
 * per category or brand. Each report loads sales through SalesAsync and pairs every line with its
 * sale, so amounts can be multiplied by the sale's Sign. It then groups and sums the lines, orders
 * the groups by a money column and writes rows, a totals row and KPI cards to a ReportTable. It
 * finishes with LiquorNote over the lines the report used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService
{
    private async Task<ReportTable> SalesByProductAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var sales = await SalesAsync(c, ct);
        // The sale is kept beside each line because Sign lives on the sale, not the line.
        var lines = sales.SelectMany(s => s.Lines.Select(l => (s, l))).ToList();
        // Products are loaded for every line before filtering. The map serves the brand filter,
        // the brand name column and the fallback unit cost.
        var products = await ProductsAsync(lines.Select(x => x.l.ProductId), ct);
        var categories = await CategoryNamesAsync(ct);
        var brands = await BrandNamesAsync(ct);
        if (c.Q.CategoryId is { } cat) lines = lines.Where(x => x.l.CategoryId == cat).ToList();
        // A line whose product is missing from the map has a null BrandId, so any brand filter
        // drops it.
        if (c.Q.BrandId is { } br) lines = lines.Where(x => products.GetValueOrDefault(x.l.ProductId)?.BrandId == br).ToList();
        var t = new ReportTable(def.Key, def.Title).Text("Código").Text("Producto").Text("Categoría").Text("Marca")
            .Number("Cantidad").Money("Bruto").Money("Descuentos").Money("Venta sin impuestos").Money("Impuestos").Money("Total")
            .Money("Costo").Money("Utilidad").Number("Margen %");
        // Code, name and category come from the first line of each product group. Amounts are
        // signed sums: lines of quantity 3 with Sign 1 and quantity 1 with Sign -1 give q = 2.
        // Cost uses the line's UnitCost, falls back to the product's Cost when that is zero, and
        // uses 0 when the product is unknown.
        var groups = lines.GroupBy(x => x.l.ProductId).Select(g => new
        {
            g.First().l,
            p = products.GetValueOrDefault(g.Key),
            q = g.Sum(x => x.s.Sign * x.l.BaseQuantity),
            gross = g.Sum(x => x.s.Sign * x.l.Gross),
            discount = g.Sum(x => x.s.Sign * x.l.Discount),
            net = g.Sum(x => Net(x.s, x.l)),
            tax = g.Sum(x => x.s.Sign * x.l.Tax),
            total = g.Sum(x => x.s.Sign * x.l.Total),
            cost = g.Sum(x => x.s.Sign * x.l.BaseQuantity * (x.l.UnitCost != 0
                ? x.l.UnitCost : products.GetValueOrDefault(x.l.ProductId)?.Cost ?? 0))
        }).OrderByDescending(r => r.total).ToList();
        foreach (var x in groups)
            t.Row(x.l.ProductCode, x.l.ProductName, Name(categories, x.l.CategoryId, "Sin categoría"),
                Name(brands, x.p?.BrandId, ""), x.q, x.gross, x.discount, x.net, x.tax, x.total, x.cost,
                x.net - x.cost, ReportTable.Margin(x.net - x.cost, x.net));
        // Grand totals are summed from the group values, so the totals row matches the sum of the
        // rows.
        var net = groups.Sum(x => x.net);
        var cost = groups.Sum(x => x.cost);
        t.Totals("", "Total", "", "", groups.Sum(x => x.q), groups.Sum(x => x.gross), groups.Sum(x => x.discount),
            net, groups.Sum(x => x.tax), groups.Sum(x => x.total), cost, net - cost, ReportTable.Margin(net - cost, net));
        t.Kpi("Venta sin impuestos", net, ExportColumnKind.Money);
        t.Kpi("Costo", cost, ExportColumnKind.Money, "danger");
        t.Kpi("Utilidad", net - cost, ExportColumnKind.Money, "success");
        t.Kpi("Margen %", ReportTable.Margin(net - cost, net), ExportColumnKind.Number);
        // LiquorNote receives the lines left after the category and brand filters.
        LiquorNote(t, lines.Select(x => x.l));
        return t;
    }

    private async Task<ReportTable> SalesByCategoryAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var sales = await SalesAsync(c, ct);
        var lines = sales.SelectMany(s => s.Lines.Select(l => (s, l))).ToList();
        // Any Grouping value other than exactly "brand" falls back to grouping by category.
        var byBrand = c.Q.Grouping == "brand";
        // Products are needed only to resolve brands. When grouping by category, an empty
        // collection skips that query.
        var products = byBrand ? await ProductsAsync(lines.Select(x => x.l.ProductId), ct) : [];
        var names = byBrand ? await BrandNamesAsync(ct) : await CategoryNamesAsync(ct);
        var none = byBrand ? "Sin marca" : "Sin categoría";
        var t = new ReportTable(def.Key, byBrand ? "Ventas por marca" : "Ventas por categoría")
            .Text(byBrand ? "Marca" : "Categoría").Number("Productos").Number("Cantidad").Money("Venta sin impuestos")
            .Money("Total").Money("Costo").Money("Utilidad").Number("Margen %").Number("Participación %");
        // Lines with no category, or whose product or brand cannot be resolved, share a null key
        // and form a single group labelled with none.
        Guid? Key((Sale s, SaleLine l) x) => byBrand ? products.GetValueOrDefault(x.l.ProductId)?.BrandId : x.l.CategoryId;
        var groups = lines.GroupBy(Key).Select(g => new
        {
            name = Name(names, g.Key, none),
            products = g.Select(x => x.l.ProductId).Distinct().Count(),
            q = g.Sum(x => x.s.Sign * x.l.BaseQuantity),
            net = g.Sum(x => Net(x.s, x.l)),
            total = g.Sum(x => x.s.Sign * x.l.Total),
            cost = g.Sum(x => Cost(x.s, x.l))
        }).OrderByDescending(x => x.net).ToList();
        var net = groups.Sum(x => x.net);
        var cost = groups.Sum(x => x.cost);
        // Participación compares each group's net with the overall net of all groups.
        foreach (var x in groups) t.Row(x.name, x.products, x.q, x.net, x.total, x.cost,
            x.net - x.cost, ReportTable.Margin(x.net - x.cost, x.net), ReportTable.Share(x.net, net));
        // The share total is fixed at 100, or 0 when overall net is zero. The product count sums
        // the per-group distinct counts, so a product in two groups is counted twice.
        t.Totals("Total", groups.Sum(x => x.products), groups.Sum(x => x.q), net, groups.Sum(x => x.total), cost,
            net - cost, ReportTable.Margin(net - cost, net), net == 0 ? 0m : 100m);
        t.Kpi("Venta sin impuestos", net, ExportColumnKind.Money);
        t.Kpi("Utilidad", net - cost, ExportColumnKind.Money, "success");
        t.Kpi("Margen %", ReportTable.Margin(net - cost, net), ExportColumnKind.Number);
        t.Kpi(byBrand ? "Marcas" : "Categorías", groups.Count, ExportColumnKind.Number);
        LiquorNote(t, lines.Select(x => x.l));
        return t;
    }
}
