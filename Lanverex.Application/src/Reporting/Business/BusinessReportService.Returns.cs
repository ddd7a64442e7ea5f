/*
 * Builds return reports for the business report service. ReturnsAsync loads purchase returns for
 * the context's time window, passes the query through the site's Of, and narrows it by optional
 * warehouse, supplier and electronic filters. Returns takes the loaded sales from SalesAsync,
 * keeps the return-kind ones, looks up the original sale numbers in one query, and fills a table
 * with rows, a totals row and three KPIs.
 */
namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService
{
    /// <summary>
    /// The warehouse filter applies only when a caller passes byWarehouse as true; otherwise a
    /// warehouse in the query has no effect here.
    /// </summary>
    async System.Threading.Tasks.Task<System.Collections.Generic.List<Lanverex.Domain.Inventory.PurchaseReturn>> ReturnsAsync(Ctx c, System.Threading.CancellationToken ct, bool byWarehouse = false)
    {
        var site = c.Site;
        // The window is half-open: a return at exactly EndUtc is excluded.
        System.Linq.IQueryable<Lanverex.Domain.Inventory.PurchaseReturn> scoped = site.Of(data.Query<Lanverex.Domain.Inventory.PurchaseReturn>().Where(p => p.OccurredUtc >= c.StartUtc && p.OccurredUtc < c.EndUtc));
        if (byWarehouse && c.Q.WarehouseId is { } w)
        {
            scoped = scoped.Where(p => p.WarehouseId == w);
        }
        if (c.Q.SupplierId is { } sup)
        {
            scoped = scoped.Where(p => p.SupplierId == sup);
        }
        var returns = await data.ListAsync(scoped, ct);
        // This filter runs in memory after loading, because it needs the PosTicket flag of each
        // linked purchase entry. When true, it keeps returns whose entry has PosTicket set. When
        // false, it keeps returns with no entry or with an entry that lacks PosTicket.
        if (c.Q.Electronic is { } el)
        {
            var ids = returns.Where(r => r.PurchaseEntryId is not null).Select(r => (System.Guid)r.PurchaseEntryId!).Distinct().ToList();
            var dian = (await data.ListAsync(
                data.Query<Lanverex.Domain.Inventory.PurchaseEntry>().Where(p => ids.Contains(p.Id) && p.PosTicket).Select(p => p.Id),
                ct)).ToHashSet();
            returns = returns.Where(r => el ? r.PurchaseEntryId is not null && dian.Contains((System.Guid)r.PurchaseEntryId!) : r.PurchaseEntryId is null || !dian.Contains((System.Guid)r.PurchaseEntryId!)).ToList();
        }
        return returns;
    }

    /// <summary>Devoluciones de venta (notas crédito): valor devuelto y su peso sobre lo vendido.
    /// Las ventas <see cref="Lanverex.Domain.Sales.SaleKind.Return"/> se incluyen en <see cref="SalesAsync"/>; aquí se
    /// agregan y se relacionan con el número de la venta original.</summary>
    private async System.Threading.Tasks.Task<ReportTable> Returns(Lanverex.Contracts.ReportDefinition def, Ctx c, System.Threading.CancellationToken ct)
    {
        var sales = await SalesAsync(c, ct);
        System.Collections.Generic.List<Lanverex.Domain.Sales.Sale> returns = sales
            .Where(s => s.Kind == Lanverex.Domain.Sales.SaleKind.Return)
            .OrderBy(s => s.IssuedUtc)
            .ToList();
        // Original numbers are fetched once for the distinct ids. If an original is not found, the
        // row shows an empty string.
        var originalIds = returns.Where(r => r.OriginalSaleId is not null).Select(r => (System.Guid)r.OriginalSaleId!).Distinct().ToList();
        var originals = (await data.ListAsync(
            data.Query<Lanverex.Domain.Sales.Sale>().Where(s => originalIds.Contains(s.Id)).Select(s => new { s.Id, s.Number }),
            ct)).ToDictionary(x => x.Id, x => x.Number);
        var t = new ReportTable(def.Key, def.Title)
            .Date("Fecha").Text("Número").Text("Venta original").Text("Cliente").Text("Usuario").Text("Motivo")
            .Number("Unidades").Money("Base").Money("Impuestos").Money("Total");
        foreach (Lanverex.Domain.Sales.Sale n in returns)
        {
            // The taxes column adds TaxTotal and LiquorTaxTotal, so it matches the Impuestos total
            // below.
            t.Row(Local(n.IssuedUtc, c), n.Number, n.OriginalSaleId is { } oid ? originals.GetValueOrDefault(oid, "") : "",
                n.CustomerName, n.UserName, n.Reason ?? "",
                n.Lines.Sum(l => l.BaseQuantity), n.BaseTotal, n.TaxTotal + n.LiquorTaxTotal, n.Total);
        }
        // Arguments follow the column order: null for the date, the label, then blanks for the
        // four remaining text columns.
        t.Totals(null, "Total", "", "", "", "", returns.Sum(r => r.Lines.Sum(l => l.BaseQuantity)), returns.Sum(r => r.BaseTotal), returns.Sum(r => r.TaxTotal + r.LiquorTaxTotal), returns.Sum(r => r.Total));

        // Only Sale-kind documents count as sold, so returns never inflate the denominator of the
        // share KPI.
        var sold = sales
            .Where(s => s.Kind == Lanverex.Domain.Sales.SaleKind.Sale).Sum(s => s.Total);
        t.Kpi("Devoluciones", returns.Count);
        t.Kpi("Valor devuelto", returns.Sum(r => r.Total), kind: Lanverex.Contracts.ExportColumnKind.Money, tone: "danger");
        t.Kpi("Sobre lo vendido %", ReportTable.Share(returns.Sum(r => r.Total), sold));
        return t;
    }

}
