/*
 * Builds three inventory reports as ReportTable objects: turnover per product, products holding
 * stock with no sales in the period, and lots expiring within a window. Each report loads data
 * through shared class helpers and the data query abstraction. Stock movements and lot stock are
 * scoped by site through c.Site.Of and by the optional warehouse in c.Q, and the rows are then
 * computed in memory. Stock at a past point is rebuilt by taking current levels and subtracting
 * the movements recorded after that point. Each table gets columns, rows, a totals line, KPIs and
 * a note.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Reporting.Business;

/// <summary>
/// Rotación de inventario y productos sin movimiento.
/// </summary>
public sealed partial class BusinessReportService
{
    /// <summary>Existencia promedio del periodo (arranque/cierre derivados del libro de movimientos), rotación, días y ventas sin movimiento.</summary>
    private async Task<ReportTable> RotationAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var products = (await StockProductsAsync(c, ct, false)).ToDictionary(p => p.Id);
        var level = (await LevelsAsync(c, ct)).Where(l => products.ContainsKey(l.ProductId)).ToList();
        // now holds the current quantity per product, summed across its level records, and is the
        // anchor from which period-end and period-start stock are rolled back.
        var now = level.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));

        // Movements are read from the period start onward, including those after the period end,
        // because both the rollback and the in-period activity come from this one list.
        var movs = c.Site.Of(data.Query<StockMovement>().Where(m => m.OccurredUtc >= c.StartUtc));
        if (c.Q.WarehouseId is { } whId) movs = movs.Where(m => m.WarehouseId == whId);
        var history = (await data.ListAsync(movs, ct)).Where(m => products.ContainsKey(m.ProductId)).ToList();
        var after = history.Where(m => m.OccurredUtc >= c.EndUtc).GroupBy(m => m.ProductId).ToDictionary(g => g.Key, g => g.Sum(m => m.Quantity));
        var inPeriod = history.Where(m => m.OccurredUtc < c.EndUtc).GroupBy(m => m.ProductId).ToDictionary(g => g.Key, g => g.ToList());

        var category = await CategoryNamesAsync(ct);
        var t = new ReportTable(def.Key, def.Title)
            .Text("Código").Text("Producto").Text("Categoría").Number("Existencia inicial").Number("Existencia final").Number("Existencia promedio")
            .Number("Unidades vendidas").Money("Costo de lo vendido").Number("Rotación (veces)").Number("Días de inventario");
        var rows = now.Keys.Union(inPeriod.Keys).Distinct().ToList().Select(id =>
        {
            var moved = inPeriod.GetValueOrDefault(id) ?? new List<StockMovement>();
            // endQty rolls current stock back to the period end: with 50 on hand now and +5 net
            // after the end, the period closed with 45. startQty then removes the in-period net:
            // if those movements summed to -25, the period opened with 70.
            var endQty = now.GetValueOrDefault(id) - after.GetValueOrDefault(id);
            var startQty = endQty - moved.Sum(m => m.Quantity);
            // Negative rebuilt quantities are floored at zero before averaging, so they cannot
            // shrink the average; a start of 70 and an end of 45 give 57.5.
            var avg = (Math.Max(0, startQty) + Math.Max(0, endQty)) / 2;
            var sold = moved.Where(m => m.Type is MovementType.Sale or MovementType.SaleReturn).ToList();
            // Sale and return quantities are summed together and negated, so a sale of -10 and a
            // return of +2 yield 8 units sold; cost applies each movement's own UnitCost the same
            // way.
            var outQty = -sold.Sum(m => m.Quantity);
            var cost = -sold.Sum(m => m.Quantity * m.UnitCost);
            // With no average stock, turns is 0, and with no positive turns, days is null. For
            // example, 30 units sold over an average of 15 gives 2.00 turns, or 15 days of
            // inventory in a 30-day period.
            var turns = avg > 0 ? Math.Round(outQty / avg, 2) : 0;
            decimal? days = turns > 0 ? Math.Round(c.Days / turns, 0) : null;
            return (p: products[id], startQty, endQty, avg, outQty, cost, turns, days);
        }).Where(r => r.startQty != 0 || r.endQty != 0 || r.outQty != 0).OrderByDescending(r => r.turns).ThenBy(r => r.p.Name).ToList();
        foreach (var r in rows)
            t.Row(r.p.Code, r.p.Name, Name(category, r.p.CategoryId, "Sin categoría"), r.startQty, r.endQty, r.avg, r.outQty, r.cost, r.turns, r.days);
        var avgTotal = rows.Sum(r => r.avg);
        var outTotal = rows.Sum(r => r.outQty);
        // Overall rotation divides summed units by summed averages instead of averaging row turns,
        // so products with larger stock weigh more.
        var generalTurns = avgTotal > 0 ? Math.Round(outTotal / avgTotal, 2) : 0;
        t.Totals("", "Total", "", rows.Sum(r => r.startQty), rows.Sum(r => r.endQty), avgTotal, outTotal, rows.Sum(r => r.cost),
            generalTurns, generalTurns > 0 ? Math.Round(c.Days / generalTurns, 0) : null);
        t.Kpi("Costo de lo vendido", rows.Sum(r => r.cost), ExportColumnKind.Money);
        t.Kpi("Rotación general", generalTurns, ExportColumnKind.Number, "success");
        // Rows whose net sold units are zero or negative are counted, so returns that match or
        // exceed sales also land here.
        t.Kpi("Sin ventas", rows.Count(r => r.outQty <= 0), ExportColumnKind.Number, "danger");
        t.Note("Rotación: unidades vendidas sobre la existencia promedio del periodo. Días de inventario: días del periodo sobre la rotación.");
        return t;
    }

    /// <summary>Lo vendido en el periodo por producto: unidades, con el signo de cada venta.</summary>
    private async Task<Dictionary<Guid, decimal>> SoldAsync(Ctx c, CancellationToken ct)
        => (await SalesAsync(c, ct)).SelectMany(s => s.Lines.Select(l => (l.ProductId, Qty: s.Sign * l.Quantity)))
            .GroupBy(x => x.ProductId).ToDictionary(g => g.Key, g => g.Sum(x => x.Qty));

    /// <summary>Productos con stock y sin ventas en el periodo, con sus días en existencia.</summary>
    private async Task<ReportTable> StaleStockAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var products = (await StockProductsAsync(c, ct)).ToDictionary(p => p.Id);
        // Only positive level records are summed, so a negative balance in one warehouse does not
        // offset stock in another.
        var level = (await LevelsAsync(c, ct)).Where(l => products.ContainsKey(l.ProductId) && l.Quantity > 0).ToList();
        // Only the keys are used, so a product with any sale line in the period is excluded even
        // when returns bring its net to zero.
        var soldProductIds = (await SoldAsync(c, ct)).Keys.ToHashSet();
        var now = level.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
        // Movements after the period end are subtracted from current stock, so the quantity
        // reflects what was held when the period closed.
        var movs = c.Site.Of(data.Query<StockMovement>().Where(m => m.OccurredUtc >= c.EndUtc));
        if (c.Q.WarehouseId is { } whId) movs = movs.Where(m => m.WarehouseId == whId);
        var after = (await data.ListAsync(movs, ct)).GroupBy(m => m.ProductId).ToDictionary(g => g.Key, g => g.Sum(m => m.Quantity));
        var category = await CategoryNamesAsync(ct);
        var t = new ReportTable(def.Key, def.Title)
            .Text("Código").Text("Producto").Text("Categoría").Number("Existencia").Money("Valor en inventario");
        // For example, 12 on hand now with 4 net received after the end leaves 8 at period end.
        // Rows with nothing left at the end are dropped, and the rest are ordered by value at
        // current product cost, highest first.
        var rows = now.Where(x => !soldProductIds.Contains(x.Key))
            .Select(x => (p: products[x.Key], qty: x.Value - after.GetValueOrDefault(x.Key)))
            .Where(r => r.qty > 0).OrderByDescending(r => r.qty * r.p.Cost).ThenBy(r => r.p.Name);
        foreach (var r in rows)
            t.Row(r.p.Code, r.p.Name, Name(category, r.p.CategoryId, "Sin categoría"), r.qty, r.qty * r.p.Cost);
        t.Totals("", "Total", "", rows.Sum(r => r.qty), rows.Sum(r => r.qty * r.p.Cost));
        t.Kpi("Productos sin movimiento", rows.Count(), ExportColumnKind.Number, "warning");
        t.Kpi("Valor inmovilizado", rows.Sum(r => r.qty * r.p.Cost), ExportColumnKind.Money, "danger");
        t.Note($"Productos con existencia que no registraron ninguna venta ni salida durante el periodo del " +
               $"{c.From:dd/MM/yyyy} al {c.To:dd/MM/yyyy}.");
        return t;
    }

    // ─── Lotes por vencer o vencidos ───

    private async Task<ReportTable> LotsExpiringAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        // days defaults to 30 and is clamped to 0–730; 0 keeps only lots already expired or
        // expiring today.
        int days = Math.Clamp(c.Q.Days ?? 30, 0, 730);
        var limit = c.Today.AddDays(days);

        // The filter has no lower bound, so lots already past their date are listed alongside
        // those expiring by the limit.
        var lots = await data.ListAsync(data.Query<Lot>()
            .Where(l => l.ExpiresOn != null && l.ExpiresOn <= limit), ct);
        var lotById = lots.ToDictionary(l => l.Id);
        var lotIds = lotById.Keys.ToList();

        // Only lot stock with a positive quantity is read, so lots with nothing on hand never
        // produce rows.
        var stockQuery = c.Site.Of(data.Query<LotStock>()
            .Where(s => lotIds.Contains(s.LotId) && s.Quantity > 0));
        if (c.Q.WarehouseId is { } w)
            stockQuery = stockQuery.Where(s => s.WarehouseId == w);
        var stocks = await data.ListAsync(stockQuery, ct);

        var products = await ProductsAsync(stocks.Select(s => lotById[s.LotId].ProductId), ct);
        var warehouses = await WarehouseNamesAsync(ct);

        var table = new ReportTable(def.Key, days == 0 ? "Lotes vencidos" : $"Lotes que vencen en {days} días")
            .Text("Código").Text("Producto").Text("Lote").Text("Bodega").Date("Vence").Number("Días")
            .Number("Existencia").Money("Costo").Money("Valor");

        // Stock records whose product is not found are skipped. One row is produced per lot stock
        // record, so a lot held in two warehouses appears twice.
        var rows = (from s in stocks
                    where lotById.ContainsKey(s.LotId)
                    let l = lotById[s.LotId]
                    let p = products.GetValueOrDefault(l.ProductId)
                    where p != null
                    orderby l.ExpiresOn, p.Name
                    select new { p, Lot = l, Stock = s })
            .ToList();

        foreach (var r in rows)
            table.Row([r.p.Code, r.p.Name, r.Lot.Number, Name(warehouses, r.Stock.WarehouseId, ""),
                r.Lot.ExpiresOn, r.Lot.ExpiresOn!.Value.DayNumber - c.Today.DayNumber,
                r.Stock.Quantity, r.p.Cost, r.Stock.Quantity * r.p.Cost]);
        table.Totals(["", "Total", "", "", null, null,
            rows.Sum(r => r.Stock.Quantity), null, rows.Sum(r => r.Stock.Quantity * r.p.Cost)]);

        // The comparison is strictly earlier than today, so a lot expiring today counts toward
        // value at risk but not as expired.
        var expired = rows.Where(r => r.Lot.ExpiresOn < c.Today).ToList();
        // This counts lot-warehouse stock rows, not distinct lots.
        table.Kpi("Lotes", rows.Count, ExportColumnKind.Number, "");
        table.Kpi("Ya vencidos", expired.Count, ExportColumnKind.Number, "danger");
        table.Kpi("Valor en riesgo", rows.Sum(r => r.Stock.Quantity * r.p.Cost), ExportColumnKind.Money, "danger");
        table.Note("Días: los que faltan para vencer; negativos, los que lleva vencido.");
        return table;
    }
}
