/*
 * Builds a report of products that hold stock but have had neither a sale nor a purchase within a
 * recent window. Stock levels are summed per product, keeping only products returned by
 * StockProductsAsync. One grouped query then gives each product's latest sale and latest purchase,
 * optionally limited to one warehouse. Idle products are listed by tied-up value, highest first,
 * followed by totals and KPIs.
 */
using System.Linq.Expressions;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService
{
    // <summary>Sin ventas: activos con existencia pero sin venta en el período (capital inmovilizado).</summary>
    private async Task<ReportTable> NoSalesAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        // The window defaults to 90 days and is clamped to 7–730, so a request for 1000 becomes
        // 730 and a request for 3 becomes 7.
        var span = Math.Clamp(c.Q.Days ?? 90, 7, 730);
        var since = clock.UtcNow.AddDays(-span);
        var products = (await StockProductsAsync(c, ct, false)).ToDictionary(p => p.Id);
        var stock = (await LevelsAsync(c, ct)).Where(l => products.ContainsKey(l.ProductId)).GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
        var ids = stock.Keys.ToList();
        var moves = c.Site.Of(data.Query<StockMovement>().Where(m => ids.Contains(m.ProductId)
             && (m.Type == MovementType.Sale || m.Type == MovementType.Purchase)));
        if (c.Q.WarehouseId is { } w) moves = moves.Where(m => m.WarehouseId == w);
        // <summary>Última venta/compra por producto en una sola consulta, en vez de una por activo.</summary>
        var last = (await data.ListAsync(moves.GroupBy(m => new { m.ProductId, m.Type })
                .Select(g => new { g.Key.ProductId, g.Key.Type, Last = g.Max(m => m.OccurredUtc) }), ct))
            .ToLookup(x => x.ProductId);
        var names = await CategoryNamesAsync(ct);
        var table = new ReportTable(def.Key, $"Sin ventas en {span} días")
            .Text("Código").Text("Producto").Text("Categoría").Number("Existencia").Money("Costo").Money("Valor")
            .Date("Última venta").Date("Última compra").Number("Días sin venta");
        // A product counts as idle only when both its latest sale and its latest purchase are
        // missing or older than since, so a recent purchase keeps a never-sold product off the
        // list.
        var idle = ids.Select(id => (P: products[id], Qty: stock[id],
                S: last[id].FirstOrDefault(x => x.Type == MovementType.Sale)?.Last,
                B: last[id].FirstOrDefault(x => x.Type == MovementType.Purchase)?.Last))
            .Where(r => (r.S is null || r.S < since) && (r.B is null || r.B < since))
            .OrderByDescending(r => r.Qty * r.P.Cost).ToList();
        foreach (var (p, q, s, b) in idle)
            table.Row(p.Code, p.Name, Name(names, p.CategoryId, "Sin categoría"), q, p.Cost, q * p.Cost,
                s is { } x1 ? Local(x1, c) : null, b is { } x2 ? Local(x2, c) : null,
                s is { } x3 ? c.Today.DayNumber - LocalDay(x3, c).DayNumber : null);
        var amount = idle.Sum(r => r.Qty * r.P.Cost);
        // The share compares idle value against the value of all stocked products, not only the
        // idle ones.
        var share = ReportTable.Share(amount, stock.Sum(x => x.Value * products[x.Key].Cost));
        table.Totals(["", "Total", "", idle.Sum(r => r.Qty), null, amount, null, null, null]);
        table.Kpi("Valor sin movimiento", amount, ExportColumnKind.Money, "danger");
        table.Kpi("Del inventario %", share, ExportColumnKind.Number, "");
        table.Kpi("Productos quietos", idle.Count, ExportColumnKind.Number, "");
        return table;
    }
}
