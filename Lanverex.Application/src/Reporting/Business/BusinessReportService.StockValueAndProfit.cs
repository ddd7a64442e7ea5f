/*
 * Builds two inventory and profit reports, plus small helpers for payment-method labels, debt
 * aging, the product master and stock levels. The stock value report loads stock-tracked standard
 * products and gets per-warehouse positions. These are either rebuilt at a past cutoff or taken
 * now under FIFO or average cost. It then joins them with warehouse, category and tax-rate lookups
 * to price each row with and without tax. The profitability report flattens the period's sales
 * into lines, filters them by product category or brand, groups them per product and ranks
 * products by gross profit. Both fill a ReportTable with columns, rows, totals, KPIs and notes.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Reporting.Business;

/// <summary>Reportes de la bodega con relato: margen, rentabilidad, antigüedad de inventario, rotación y cartera.</summary>
public sealed partial class BusinessReportService
{
    /// <summary>
    /// Enum values not listed here fall to "Otro", so the switch never throws.
    /// </summary>
    private static string MethodName(PaymentMethod m) => m switch
    {
        PaymentMethod.Cash => "Efectivo",
        PaymentMethod.Card => "Tarjeta",
        PaymentMethod.Transfer => "Transferencia",
        PaymentMethod.GiftCard => "Tarjeta regalo",
        PaymentMethod.Voucher => "Bono",
        PaymentMethod.Credit => "Crédito",
        PaymentMethod.StoreCredit => "Saldo a favor",
        PaymentMethod.Advance => "Anticipo",
        _ => "Otro"
    };

    /// <summary>
    /// Forwards the charges, the balance and the cutoff unchanged to DebtAging.Of.
    /// </summary>
    private static AgingBuckets Age(IEnumerable<(DateTime Issued, decimal Amount, DateOnly? Due)> charges, decimal balance, DateOnly cutoff) =>
        DebtAging.Of(charges, balance, cutoff);

    /// <summary>
    /// El maestro a valorar y a consultar: los <b>activos</b>, y solo con <paramref name="includeDeleted"/> los
    /// eliminados.
    /// </summary>
    /// <param name="includeDeleted">Incluye también los productos eliminados.</param>
    private async Task<List<Product>> StockProductsAsync(Ctx c, CancellationToken ct, bool includeDeleted = false)
    {
        // Only stock-tracked products of the standard kind are ever returned; other kinds are
        // excluded before any filter applies.
        var products = data.Query<Product>().Where(p => p.TrackStock && p.Kind == ProductKind.Standard);
        if (!includeDeleted) products = products.Where(p => p.DeletedUtc == null);
        // Category and brand filters come from the query and narrow the product set, which in turn
        // limits which stock positions a report keeps.
        if (c.Q.CategoryId is { } cat) products = products.Where(p => p.CategoryId == cat);
        if (c.Q.BrandId is { } br) products = products.Where(p => p.BrandId == br);
        return await data.ListAsync(products, ct);
    }

    /// <summary>Los niveles del sitio (y de la bodega, si se filtra por una).</summary>
    private async Task<List<StockLevel>> LevelsAsync(Ctx c, CancellationToken ct)
    {
        // The site scope is applied first; the warehouse filter only narrows it further.
        var s = c.Site.Of(data.Query<StockLevel>());
        if (c.Q.WarehouseId is { } w) s = s.Where(x => x.WarehouseId == w);
        return await data.ListAsync(s, ct);
    }

    /// <summary>Mapeador del precio con IVA al precio de venta sin impuestos.</summary>
    private async Task<Func<Product, decimal>> NetPriceAsync(CancellationToken ct)
    {
        // Tax percentages are indexed by rate Id once, so the returned function runs no further
        // queries per product.
        var taxes = (await data.ListAsync(data.Query<TaxRate>(), ct)).ToDictionary(t => t.Id, t => t.Percent);
        // Divides out the tax: a price of 119 with a 19% rate gives 119 / 1.19 = 100.00. A product
        // whose tax rate Id is not in the dictionary gets 0%, so its price stays unchanged.
        // Rounding to two decimals uses Math.Round's default banker's rounding.
        return p => Math.Round(p.Price / (1 + taxes.GetValueOrDefault(p.TaxRateId) / 100m), 2);
    }

    /// <summary>Valor de inventario — al costo y a precio de venta, con utilidad esperada.</summary>
    private async Task<ReportTable> StockValueAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        // Deleted products are included so stock still held under them is valued; the dictionary
        // also acts as the list of allowed products when positions are filtered below.
        var products = (await StockProductsAsync(c, ct, includeDeleted: true)).ToDictionary(p => p.Id);
        var business = await reference.BusinessAsync(ct);
        var fifo = (ValuationMethod)business.ValuationMethod == ValuationMethod.Fifo;
        // A cutoff before today means a historical report: positions are taken as of the end of
        // that day instead of from current levels.
        var atCutoff = c.Cutoff < c.Today;
        List<StockValuation.Position> positions;
        if (atCutoff)
        {
            positions = await StockValuation.AtAsync(data, c.CutoffEndUtc, c.Q.WarehouseId, ct);
        }
        else
        {
            // Current positions depend on the valuation method, so the FIFO flag is passed along.
            positions = await StockValuation.NowAsync(data, products, fifo, c.Q.WarehouseId, ct);
        }
        // Keeps only positions of products that passed the kind, category and brand filters, and
        // drops those with neither quantity nor value.
        positions = positions.Where(p => products.ContainsKey(p.ProductId)).Where(p => p.Quantity != 0 || p.Value != 0).ToList();
        // With grouping "all", zero and negative quantities stay and products without any position
        // are added; otherwise only positive stock is listed.
        var onlyStock = c.Q.Grouping != "all";
        positions = positions.Where(p => !onlyStock || p.Quantity > 0).ToList();

        var warehouses = await WarehouseNamesAsync(ct);
        var categories = await CategoryNamesAsync(ct);
        var net = await NetPriceAsync(ct);

        var rows = positions.Select(p => (p, products[p.ProductId])).ToList();
        if (!onlyStock)
        {
            // Active products with no position get a row whose position is null, which the loop
            // below reads as zero quantity and zero value.
            var withStock = rows.Select(r => r.Item2.Id).ToHashSet();
            // Los eliminados sin unidades no entran: no son vendibles y nunca tendrán con qué serlo.
            rows.AddRange(products.Values.Where(p => !p.DeletedUtc.HasValue && !withStock.Contains(p.Id))
                .Select(p => ((StockValuation.Position)null!, p)));
        }
        // Historical reports carry the cutoff date in the title.
        var table = new ReportTable(def.Key, atCutoff ? $"{def.Title} al {c.Cutoff:dd/MM/yyyy}" : def.Title)
            .Text("Código").Text("Producto").Text("Categoría").Text("Bodega")
            .Number("Existencia").Money("Costo promedio").Money("Costo PEPS")
            .Money("Valor al costo").Money("Precio de venta").Money("Valor a precio de venta")
            .Money("Utilidad unitaria").Number("Margen %");

        decimal totalCost = 0, totalValue = 0, totalQty = 0;
        // Sorted by product name; within a product, warehouse positions and null-position rows
        // come before in-transit positions (those with no warehouse), because false orders before
        // true; ties then sort by warehouse name.
        foreach (var (pos, p) in rows.OrderBy(r => r.Item2.Name).ThenBy(r => r.Item1?.WarehouseId is null && r.Item1 is not null).ThenBy(r => Name(warehouses, r.Item1?.WarehouseId, "(en tránsito)")))
        {
            var qty = pos?.Quantity ?? 0;
            var value = pos?.Value ?? 0;
            // At a cutoff the unit cost comes from the rebuilt position when it has units;
            // otherwise, and always in current reports, the product's own cost is shown.
            var cost = atCutoff && pos is not null && pos.Quantity != 0 ? pos.UnitCost : p.Cost;
            // The FIFO column repeats the cutoff cost in historical reports; in current ones it is
            // the position's layer cost, falling back to the product cost when there is no
            // position.
            var layerCost = atCutoff ? cost : pos?.LayerCost ?? p.Cost;
            // Unit profit and margin use the cost matching the mode: cutoff cost, FIFO layer cost,
            // or the product cost.
            var unitCost = atCutoff ? cost : fifo ? layerCost : p.Cost;
            var price = net(p);
            // Sale value is quantity times the tax-free price: 10 units priced 119 with 19% tax
            // give 10 × 100.00 = 1,000. The cost value is the position's own Value, not quantity
            // times a unit cost.
            var lineValue = qty * price;
            totalCost += value; totalValue += lineValue; totalQty += qty;
            // Deleted products still holding stock are flagged in the name; the sale price column
            // shows the price with tax while the value columns use the net price.
            table.Row(p.Code, p.DeletedUtc is null ? p.Name : $"{p.Name} (eliminado)", Name(categories, p.CategoryId, "Sin categoría"), Name(warehouses, pos?.WarehouseId, "(en tránsito)"),
                qty, cost, layerCost, value, p.Price, lineValue, price - unitCost, ReportTable.Margin(price - unitCost, price));
        }
        // The total margin comes from the summed values, not from an average of row margins.
        table.Totals("", "Total", "", "", totalQty, null, null, totalCost, null, totalValue, null, ReportTable.Margin(totalValue - totalCost, totalValue));
        table.Kpi("Valor al costo", totalCost, ExportColumnKind.Money);
        table.Kpi("Valor a precio de venta", totalValue, ExportColumnKind.Money, "success");
        table.Kpi("Utilidad esperada", totalValue - totalCost, ExportColumnKind.Money, "accent");
        // Counts distinct products, since one product can fill several warehouse rows.
        table.Kpi("Productos", rows.Select(r => r.Item2.Id).Distinct().Count(), ExportColumnKind.Number);
        table.Note(atCutoff
            ? "Existencia y valor reconstruidos desde el kardex al final del día de corte, al costo de cada movimiento: es lo que lleva la cuenta 1435."
            : fifo
                ? "Valor al costo PEPS (primeras en entrar, primeras en salir). Precio de venta con impuestos; valor y utilidad sin impuestos."
                : "Valor al costo promedio. Precio de venta con impuestos; valor y utilidad sin impuestos.");
        // The in-transit note appears only without a warehouse filter and when some position has
        // no warehouse.
        if (c.Q.WarehouseId is null && rows.Any(r => r.Item1 is { WarehouseId: null })) table.Note("Incluye la mercancía en tránsito entre bodegas.");
        return table;
    }

    /// <summary>Rentabilidad por producto — venta sin impuestos menos costo: la utilidad bruta.</summary>
    private async Task<ReportTable> ProfitAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        // Each line is paired with its sale so the sale's Sign and the Net and Cost helpers can
        // apply per line.
        var sales = await SalesAsync(c, ct);
        var lines = sales.SelectMany(s => s.Lines.Select(l => (Sale: s, Line: l))).ToList();
        var products = await ProductsAsync(lines.Select(x => x.Line.ProductId), ct);
        // Category and brand filters check the product record; a line whose product is not found
        // is dropped whenever one of these filters is set.
        if (c.Q.CategoryId is { } cat) lines = lines.Where(x => products.TryGetValue(x.Line.ProductId, out var p) && p.CategoryId == cat).ToList();
        if (c.Q.BrandId is { } br) lines = lines.Where(x => products.TryGetValue(x.Line.ProductId, out var p) && p.BrandId == br).ToList();
        var categories = await CategoryNamesAsync(ct);
        var table = new ReportTable(def.Key, def.Title)
            .Text("Código").Text("Producto").Text("Categoría").Number("Cantidad")
            .Money("Precio promedio").Money("Costo promedio")
            .Money("Venta sin impuestos").Money("Costo").Money("Utilidad").Number("Margen %")
            .Number("Participación en la utilidad %");

        // Groups per product and ranks by gross profit, highest first, so loss makers end the
        // list.
        var grouped = lines.GroupBy(x => x.Line.ProductId).Select(g =>
        {
            // Each line quantity is multiplied by its sale's Sign before summing.
            var qty = g.Sum(x => x.Sale.Sign * x.Line.Quantity);
            var revenue = g.Sum(x => Net(x.Sale, x.Line));
            var cost = g.Sum(x => Cost(x.Sale, x.Line));
            // Code, name and category come from the first line of the group, so they show that
            // line's values rather than the product record's.
            return (sample: g.First().Line, qty, revenue, cost);
        }).OrderByDescending(r => r.revenue - r.cost).ToList();

        var totalUtility = grouped.Sum(r => r.revenue - r.cost);

        foreach (var (line, qty, revenue, cost) in grouped)
        {
            // Averages divide by the net quantity, e.g. revenue 500 and cost 300 over 5 units give
            // 100 and 60; a net quantity of zero shows 0 instead of dividing.
            table.Row(line.ProductCode, line.ProductName, Name(categories, line.CategoryId, "Sin categoría"), qty, qty == 0 ? 0 : revenue / qty, qty == 0 ? 0 : cost / qty,
                revenue, cost, revenue - cost, ReportTable.Margin(revenue - cost, revenue), ReportTable.Share(revenue - cost, totalUtility));
        }
        var turnover = grouped.Sum(r => r.revenue);
        var costOfSales = grouped.Sum(r => r.cost);
        // The share column totals 100 unless total profit is zero, in which case it shows 0.
        table.Totals("", "Total", "", grouped.Sum(r => r.qty), null, null, turnover, costOfSales, turnover - costOfSales,
            ReportTable.Margin(turnover - costOfSales, turnover), totalUtility == 0 ? 0m : 100m);
        table.Kpi("Venta sin impuestos", turnover, ExportColumnKind.Money);
        table.Kpi("Costo", costOfSales, ExportColumnKind.Money, "danger");
        table.Kpi("Utilidad bruta", turnover - costOfSales, ExportColumnKind.Money, "success");
        table.Kpi("Margen %", ReportTable.Margin(turnover - costOfSales, turnover), ExportColumnKind.Number);
        // Counts products whose grouped profit is negative.
        table.Kpi("Con pérdida", grouped.Count(r => r.revenue - r.cost < 0), ExportColumnKind.Number, "danger");
        // LiquorNote receives only the lines left after the category and brand filters.
        LiquorNote(table, lines.Select(x => x.Line));
        return table;
    }
}
