/*
 * Builds two read-only purchase reports: a chronological list of purchase invoices and a
 * per-supplier summary that subtracts returns and credit notes. The invoice list takes its
 * purchases from the caller and looks up branch and warehouse names once per call. The supplier
 * summary loads purchases and returns itself, merges their suppliers into one key set, and nets
 * the return figures for each supplier. Each report adds its columns first, then rows, then a
 * totals row and KPIs.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Reporting.Business;

/// <summary>
/// Reportes de negocio de solo lectura.
/// </summary>
public sealed partial class BusinessReportService
{
    private async Task<ReportTable> PurchaseInvoicesAsync(
        ReportDefinition def, Ctx c, List<PurchaseEntry> purchases, CancellationToken ct)
    {
        // Branches map Id to name and warehouses map Id to the entity; ToDictionary throws if two
        // records share an Id.
        var branches = (await data.ListAsync(data.Query<Domain.Inventory.Branch>(), ct))
            .ToDictionary(b => b.Id, b => b.Name);
        var warehouses = (await data.ListAsync(data.Query<Domain.Inventory.Warehouse>(), ct))
            .ToDictionary(w => w.Id);

        var table = new ReportTable(def.Key, def.Title)
            .Date("Fecha").Text("Número").Text("Proveedor").Text("Factura")
            .Text("Bodega").Text("Sede").Text("Pago")
            .Money("Subtotal").Money("Impuestos").Money("Retenciones").Money("Total");

        foreach (var p in purchases.OrderBy(p => p.OccurredUtc))
        {
            // A null WarehouseId, or one not in the lookup, gives a null warehouse and an empty
            // cell.
            var warehouse = p.WarehouseId is { } wid
                ? warehouses.GetValueOrDefault(wid) : null;
            table.Row(
                DateOnly.FromDateTime(Local(p.OccurredUtc, c)), p.Number, p.SupplierName,
                p.InvoiceReference ?? "", warehouse?.Name ?? "",
                p.BranchId is { } b ? branches.GetValueOrDefault(b, "") : "",
                p.OnCredit ? "Crédito" : "Contado",
                p.Subtotal, p.TaxTotal + p.AdditionalTaxTotal, p.RetentionTotal, p.Total);
        }
        // "Total" and six blanks fill the seven date and text columns, so the four sums line up
        // under the money columns.
        table.Totals("Total", "", "", "", "", "", "",
            purchases.Sum(x => x.Subtotal),
            purchases.Sum(x => x.TaxTotal + x.AdditionalTaxTotal),
            purchases.Sum(x => x.RetentionTotal),
            purchases.Sum(x => x.Total));
        table.Kpi("Total facturas", purchases.Sum(x => x.Total), ExportColumnKind.Money);
        table.Kpi("Facturas", purchases.Count, ExportColumnKind.Number);
        return table;
    }

    /// <summary>Compras por proveedor con devoluciones y notas crédito descontadas.</summary>
    private async Task<ReportTable> PurchasesBySupplierAsync(
        ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var purchases = await PurchasesAsync(c, ct);
        var returns = await ReturnsAsync(c, ct);

        var table = new ReportTable(def.Key, def.Title)
            .Text("Proveedor").Text(CountryFormat.Term("id_tributario", "NIT"))
            .Number("Facturas").Money("Subtotal").Money("Impuestos")
            .Money("Retenciones").Money("Total facturas").Money("Devoluciones y notas")
            .Money("Compras netas").Number("Participación %");

        // Key is SupplierId as text, or the name when there is no id. Purchases come first in the
        // Concat, so First prefers a purchase's name and tax id. A supplier with only returns
        // still gets a row, with Count 0 and a negative net.
        var rows = purchases
            .Select(p => (p.SupplierId, Name: p.SupplierName, Tax: p.SupplierTaxId))
            .Concat(returns.Select(r => (r.SupplierId, Name: r.SupplierName, Tax: r.SupplierTaxId)))
            .GroupBy(x => x.SupplierId?.ToString() ?? x.Name)
            .Select(g => g.First())
            .ToList()
            .Select(k =>
            {
                var ps = purchases.Where(p => SameKey(p.SupplierId, p.SupplierName, k)).ToList();
                var rs = returns.Where(x => SameKey(x.SupplierId, x.SupplierName, k)).ToList();
                // Subtotal, taxes and retentions are already net of returns, but Gross covers
                // purchases only and Back holds the return value. For example, 1000 invoiced and
                // 200 returned gives a net of 800.
                return (
                    k.Name, k.Tax, Count: ps.Count,
                    Sub: ps.Sum(x => x.Subtotal) - rs.Sum(x => x.Subtotal),
                    Tax0: ps.Sum(x => x.TaxTotal + x.AdditionalTaxTotal)
                        - rs.Sum(x => x.TaxTotal + x.AdditionalTaxTotal),
                    Ret: ps.Sum(x => x.RetentionTotal) - rs.Sum(x => x.RetentionTotal),
                    Gross: ps.Sum(x => x.Total),
                    Back: rs.Sum(InvoiceValue));
            })
            .OrderByDescending(r => r.Gross - r.Back)
            .ToList();

        // Shares are measured against this net. The totals row shows 100 unless the net is zero.
        var net = rows.Sum(r => r.Gross - r.Back);
        foreach (var r in rows)
            table.Row(r.Name, r.Tax ?? "", r.Count, r.Sub, r.Tax0, r.Ret, r.Gross, r.Back,
                r.Gross - r.Back, ReportTable.Share(r.Gross - r.Back, net));
        table.Totals("Total", "", rows.Sum(r => r.Count), rows.Sum(r => r.Sub),
            rows.Sum(r => r.Tax0), rows.Sum(r => r.Ret), rows.Sum(r => r.Gross),
            rows.Sum(r => r.Back), net, net == 0 ? 0m : 100m);
        table.Kpi("Compras netas", net, ExportColumnKind.Money);
        table.Kpi("Proveedores", rows.Count, ExportColumnKind.Number);
        // Descending sort puts the largest net supplier at rows[0].
        if (rows.Count > 0) table.Kpi("Principal: " + rows[0].Name,
            ReportTable.Share(rows[0].Gross - rows[0].Back, net), ExportColumnKind.Number);
        table.Note("Subtotal, impuestos y retenciones ya descuentan las devoluciones y notas crédito.");
        return table;
    }
}
