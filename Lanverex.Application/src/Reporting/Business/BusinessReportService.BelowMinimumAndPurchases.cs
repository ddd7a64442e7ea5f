/*
 * Builds two business reports from stock and purchase data. One lists active products at or below
 * their effective minimum stock, with a suggested order quantity, the last supplier and cost, and
 * the value to order. The other totals purchase invoices per local day or month, net of purchase
 * returns; an "invoice" grouping is handed to PurchaseInvoicesAsync instead. Both return a
 * ReportTable filled with rows, totals, KPIs and notes.
 */
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService
{
    /// <summary>
    /// A product is listed when it is active, its effective minimum is above zero, and its summed
    /// stock across the loaded levels is at or below that minimum.
    /// </summary>
    async Task<ReportTable> BelowMinimumAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        // El mínimo viene de la Regla de reabastecimiento; si no la hay, del producto.
        var policies = c.Q.WarehouseId is { } pw
            ? await Retail.StockPolicyService.ForWarehouseAsync(data, pw, ct)
            : [];
        // La regla de la bodega, si la hay, manda sobre el mínimo y el máximo del producto.
        decimal? EffMin(Product p) => policies.TryGetValue(p.Id, out var rule) ? rule.MinStock : p.MinStock;
        decimal? EffMax(Product p) => policies.TryGetValue(p.Id, out var rule) ? rule.MaxStock : p.MaxStock;

        var products = await StockProductsAsync(c, ct);
        // Producto → mínimo y máximo efectivos (pólizas por encima del producto).
        var limits = products.Where(p => p.IsActive)
            .ToDictionary(p => p.Id, p => (p, limit: (min: EffMin(p), max: EffMax(p))));
        // The pattern `is > 0` excludes both null and zero minimums.
        var withMinimum = limits.Values.Where(x => x.limit.min is > 0).ToDictionary(x => x.p.Id, x => x.p);

        var levels = await LevelsAsync(c, ct);
        var stock = levels.Where(l => withMinimum.ContainsKey(l.ProductId))
            .GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));

        // A product with no stock levels defaults to 0 here, so it is always reported as low.
        var low = withMinimum.Values.Where(p =>
            stock.GetValueOrDefault(p.Id) <= (limits[p.Id].limit.min ?? 0)).ToList();
        // Último proveedor y último costo: primera aparición en las 1000 compras más recientes.
        var lowIds = low.Select(p => p.Id).ToList();
        var purchases = await data.ListAsync(c.Site.Of(data.Query<PurchaseEntry>())
            .OrderByDescending(p => p.OccurredUtc).Take(1000), ct);
        // Purchases arrive newest first and TryAdd keeps the first hit, so each product keeps its
        // most recent line. Products absent from those 1000 purchases fall back to an empty
        // supplier and the product's own cost.
        var lastBuy = new Dictionary<Guid, (string Supplier, decimal Cost)>();
        foreach (var e in purchases)
            foreach (var l in e.Lines.Where(l => lowIds.Contains(l.ProductId)))
                lastBuy.TryAdd(l.ProductId, (e.SupplierName,
                    l.NetUnitCost > 0 ? l.NetUnitCost : l.UnitCost));

        var categories = await CategoryNamesAsync(ct);
        var table = new ReportTable(def.Key, def.Title)
            .Text("Código").Text("Producto").Text("Categoría").Number("Existencia")
            .Number("Mínimo").Number("Máximo").Number("A pedir").Text("Último proveedor")
            .Money("Último costo").Money("Valor a pedir");
        decimal orderedValue = 0;
        foreach (var p in low.OrderBy(x => stock.GetValueOrDefault(x.Id)).ThenBy(x => x.Name))
        {
            var s = stock.GetValueOrDefault(p.Id);
            // Hasta el máximo o, si no tiene, hasta el mínimo.
            var target = EffMax(p) is > 0 ? EffMax(p)!.Value : EffMin(p)!.Value;
            // The clamp keeps the order at 0 when the maximum is below the current stock.
            var order = Math.Max(0, target - s);
            var (supplier, cost) = lastBuy.TryGetValue(p.Id, out var buy) ? buy : ("", p.Cost);
            orderedValue += order * cost;
            table.Row(p.Code, p.Name, Name(categories, p.CategoryId, "Sin categoría"),
                s, EffMin(p), EffMax(p), order, supplier, cost,
                order * cost);
        }
        // Products with zero or negative stock count as out of stock.
        var bajoEnCero = low.Count(p => stock.GetValueOrDefault(p.Id) <= 0);
        // Only the value-to-order column is totaled; quantities and costs are left blank.
        table.Totals("", "Total", "", null, null, null, null, "", null, orderedValue);
        table.Kpi("Productos bajo el mínimo", low.Count, ExportColumnKind.Number, tone: "danger");
        table.Kpi("Agotados", bajoEnCero, ExportColumnKind.Number, tone: "danger");
        table.Kpi("Valor a pedir", orderedValue, ExportColumnKind.Money);
        table.Note("A pedir: hasta el máximo o, si no tiene, hasta el mínimo.");
        return table;
    }

    #region Compras

    /// <summary>
    /// The date window includes the start and excludes the end. The warehouse filter applies only
    /// when a caller asks for it, and the Electronic filter keeps purchases whose PosTicket differs
    /// from the flag.
    /// </summary>
    async Task<List<PurchaseEntry>> PurchasesAsync(Ctx c, CancellationToken ct,
        bool byWarehouse = false)
    {
        var q = c.Site.Of(data.Query<PurchaseEntry>()
            .Where(p => p.OccurredUtc >= c.StartUtc && p.OccurredUtc < c.EndUtc));
        if (byWarehouse && c.Q.WarehouseId is { } w) q = q.Where(p => p.WarehouseId == w);
        if (c.Q.SupplierId is { } s) q = q.Where(p => p.SupplierId == s);
        if (c.Q.Electronic is { } e) q = q.Where(p => p.PosTicket != e);
        return await data.ListAsync(q, ct);
    }

    /// <summary>
    /// A return's value adds its retentions back onto its Total.
    /// </summary>
    static decimal InvoiceValue(PurchaseReturn r) => r.Total + r.RetentionTotal;

    /// <summary>La clave del día (o del mes) local de un documento.</summary>
    string Period(Ctx c, DateTime utc) => Local(utc, c).ToString(c.Q.Grouping == "month" ? "yyyy-MM" : "yyyy-MM-dd");

    async Task<ReportTable> PurchasesByPeriodAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var purchases = await PurchasesAsync(c, ct, byWarehouse: true);
        // Invoice grouping skips the returns query and the period rows entirely.
        if (c.Q.Grouping == "invoice")
            return await PurchaseInvoicesAsync(def, c, purchases, ct);
        var returns = await ReturnsAsync(c, ct, byWarehouse: true);
        var byMonth = c.Q.Grouping == "month";
        var table = new ReportTable(def.Key, def.Title)
            .Text(byMonth ? "Mes" : "Día").Number("Facturas").Money("Subtotal").Money("Descuentos")
            .Money("Impuestos").Money("Total facturas").Money("Retenciones")
            .Money("Devoluciones y notas").Money("Compras netas");
        var byPeriod = purchases.ToLookup(x => Period(c, x.OccurredUtc));
        var returnsByPeriod = returns.ToLookup(x => Period(c, x.OccurredUtc));
        // The union gives a row to periods that have only returns. Ordinal order is chronological
        // because the keys are zero-padded dates.
        foreach (var key in byPeriod.Select(g => g.Key).Union(returnsByPeriod.Select(g => g.Key))
            .OrderBy(k => k, StringComparer.Ordinal))
        {
            var group = byPeriod[key].ToList();
            var returned = returnsByPeriod[key].ToList();
            // A month key such as "2024-03" gets "-01" appended so it parses with the day format.
            var date = DateTime.ParseExact(byMonth ? key + "-01" : key, "yyyy-MM-dd", null);
            table.Row(byMonth ? Capital(date.ToString("MMMM yyyy", Culture))
                      : date.ToString("ddd d MMM yyyy", Culture),
                group.Count, group.Sum(x => x.Subtotal), group.Sum(x => x.DiscountTotal),
                group.Sum(x => x.TaxTotal + x.AdditionalTaxTotal), group.Sum(x => x.Total),
                group.Sum(x => x.RetentionTotal) - returned.Sum(x => x.RetentionTotal),
                returned.Sum(InvoiceValue), group.Sum(x => x.Total) - returned.Sum(InvoiceValue));
        }

        var returnedTotal = returns.Sum(InvoiceValue);
        table.Totals("Total", purchases.Count, purchases.Sum(x => x.Subtotal),
            purchases.Sum(x => x.DiscountTotal), purchases.Sum(x => x.TaxTotal + x.AdditionalTaxTotal),
            purchases.Sum(x => x.Total), purchases.Sum(x => x.RetentionTotal)
            - returns.Sum(x => x.RetentionTotal),
            returnedTotal, purchases.Sum(x => x.Total) - returnedTotal);
        table.Kpi("Compras netas", purchases.Sum(x => x.Total) - returnedTotal, ExportColumnKind.Money);
        table.Kpi("Facturas", purchases.Count, ExportColumnKind.Number);
        table.Kpi("Devoluciones y notas", returnedTotal, ExportColumnKind.Money, tone: "danger");
        // Deductible VAT subtracts returned TaxTotal from purchase TaxTotal and leaves out the
        // additional taxes.
        table.Kpi("IVA descontable", purchases.Sum(x => x.TaxTotal) - returns.Sum(x => x.TaxTotal),
            ExportColumnKind.Money, tone: "accent");
        return table;
    }

    #endregion
}
