/*
 * Builds a per-seller sales table from the sales list returned by SalesAsync. It resolves the
 * distinct seller ids in one batched query, then groups the sales by seller. Each group gets
 * counts, signed net sales, average ticket, profit and a share of the global signed net. Sales
 * without a seller, or with an unknown seller, are tagged and sorted last. Totals and KPIs are
 * computed from the same rows.
 */
using Lanverex.Contracts;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService
{
    internal async Task<ReportTable> SalesBySellerAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var sales = await SalesAsync(c, ct, false, false);

        // Nombres/códigos de los vendedores involucrados (en lote).
        var ids = sales.Where(s => s.SellerId.HasValue).Select(s => s.SellerId!.Value).Distinct().ToList();
        // Keyed by Id, so the group labels below can look sellers up without another query per
        // seller.
        var codes = (await data.ListAsync(data.Query<Seller>()
                .Where(s => ids.Contains(s.Id))
                .Select(s => new { s.Id, s.Code, s.Name }), ct))
            .ToDictionary(s => s.Id);

        var t = new ReportTable(def.Key, def.Title)
            .Text("Vendedor").Text("Código")
            .Number("Ventas").Number("Devoluciones")
            .Money("Valor devuelto").Money("Venta neta").Money("Ticket promedio").Money("Utilidad")
            .Number("Participación %");

        // Base de 100 % = venta neta global; participación proporcional por grupo.
        var baseTotal = sales.Sum(s => s.Sign * s.Total);
        // A null key becomes "Sin vendedor", and an id missing from codes becomes "(sin
        // registro)"; both have Has false, so both sort after the known sellers.
        var rows = sales.GroupBy(s => s.SellerId)
            .Select(g =>
            {
                (string Name, string Code, bool Has) label = g.Key is { } id && codes.TryGetValue(id, out var s)
                    ? (s.Name, s.Code, true)
                    : (g.Key is null ? ("Sin vendedor", "—", false) : ("(sin registro)", "—", false));
                // AvgTicket uses only Venta rows, so returns do not change it: three sales
                // totalling 300 give 100, and a group with no sales gives 0 instead of dividing by
                // zero.
                return (
                    label.Name, label.Code,
                    Sales: g.Count(s => s.Kind == SaleKind.Venta),
                    Returns: g.Count(s => s.Kind == SaleKind.Devolucion),
                    ReturnedValue: g.Sum(s => s.Kind == SaleKind.Devolucion ? s.Total : 0m),
                    NetSales: g.Sum(s => s.Sign * s.Total),
                    AvgTicket: g.Count(s => s.Kind == SaleKind.Venta) == 0
                        ? 0m
                        : g.Where(s => s.Kind == SaleKind.Venta).Sum(s => s.Total)
                          / g.Count(s => s.Kind == SaleKind.Venta),
                    Profit: g.Sum(s => s.Sign * s.Profit),
                    NoSeller: !label.Has);
            })
            .OrderBy(r => r.NoSeller)   // sin vendedor al final
            .ThenByDescending(r => r.NetSales)
            .ToList();

        foreach (var r in rows)
            t.Row(r.Name, r.Code,
                r.Sales, r.Returns,
                r.ReturnedValue, r.NetSales, r.AvgTicket, r.Profit,
                ReportTable.Share(r.NetSales, baseTotal));

        var totalSales = rows.Sum(r => r.Sales);
        // The share column reads 100 unless the signed global net is zero, in which case it reads
        // 0.
        t.Totals("Total", "",
            totalSales,
            rows.Sum(r => r.Returns),
            rows.Sum(r => r.ReturnedValue),
            baseTotal,
            totalSales == 0 ? 0m : sales.Where(s => s.Kind == SaleKind.Venta).Sum(s => s.Total) / totalSales,
            rows.Sum(r => r.Profit),
            baseTotal == 0 ? 0m : 100m);

        var attributed = rows.Where(r => !r.NoSeller).ToList();
        t.Kpi("Venta con vendedor", attributed.Sum(r => r.NetSales), ExportColumnKind.Money, "success");
        t.Kpi("Vendedores", attributed.Count, ExportColumnKind.Number);
        // Rows are ordered by NetSales descending within the attributed block, so the first one is
        // the top seller.
        if (attributed.Count > 0)
            t.Kpi($"Mayor venta: {attributed[0].Name}", attributed[0].NetSales, ExportColumnKind.Money);

        var unattributed = rows.FirstOrDefault(r => r.NoSeller);
        // FirstOrDefault on a value tuple yields a default tuple with NoSeller false rather than
        // null, so the flag itself signals whether a match was found.
        if (unattributed.NoSeller)
            t.Kpi("Sin vendedor", unattributed.NetSales, ExportColumnKind.Money);
        return t;
    }
}
