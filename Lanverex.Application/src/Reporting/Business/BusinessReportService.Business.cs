/*
 * Builds sales report tables from the sale list returned by `SalesAsync`: net sales grouped by
 * seller, by cashier, by customer and by payment method, plus a sales book limited to customers
 * whose document passes `IsTaxpayer`. Each builder declares its columns on a `ReportTable`, then
 * adds rows, a totals row and KPIs. Values passed to `Row` and `Totals` are positional, so their
 * order must match the column declarations. Net amounts weight each sale's `Total` by its `Sign`,
 * and participation comes from `ReportTable.Share` against the grand net.
 */
using Lanverex.Contracts;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService
{
    // ============================================================ Ventas por vendedor
    private async Task<ReportTable> SalesBySellerAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var sales = await SalesAsync(c, ct);
        var t = new ReportTable(def.Key, def.Title).Text("Vendedor").Number("Ventas").Number("Devoluciones")
            .Money("Valor devuelto").Money("Venta neta").Money("Ticket promedio").Money("Utilidad").Number("Participación %");
        // Grand net across all sales; it feeds every row's participation share and the totals row.
        var total = sales.Sum(s => s.Sign * s.Total);
        // Sales with no seller all fall into a single `Guid.Empty` group and so into one row.
        var rows = sales.GroupBy(s => s.SellerId ?? Guid.Empty)
            .Select(g =>
            {
                // Uses the first seller name found in the group; if none has one, it falls back to
                // the `UserName` of the group's most recent sale.
                var name = g.FirstOrDefault(s => s.SellerName is not null)?.SellerName
                           ?? g.OrderByDescending(s => s.IssuedUtc).First().UserName;
                var docs = g.Count(s => s.Kind == SaleKind.Sale);
                // Cost is summed line by line through `Cost`, and profit is the Sign-weighted net
                // minus that cost.
                var cost = g.Sum(s => s.Lines.Sum(l => Cost(s, l)));
                var n = g.Sum(s => s.Sign * s.Total);
                // Average ticket counts only `Sale` documents; for example, sales of 100 and 50
                // plus a return of 30 give docs 2, avg 75 and refunded 30.
                return (name, docs, returns: g.Count(s => s.Kind == SaleKind.Return),
                    refunded: g.Where(s => s.Kind == SaleKind.Return).Sum(s => s.Total),
                    net: n,
                    avg: docs == 0 ? 0 : g.Where(s => s.Kind == SaleKind.Sale).Sum(s => s.Total) / docs,
                    profit: n - cost);
            }).OrderByDescending(r => r.net).ToList();
        foreach (var r in rows) t.Row(r.name, r.docs, r.returns, r.refunded, r.net, r.avg, r.profit, ReportTable.Share(r.net, total));
        var docsN = rows.Sum(r => r.docs);
        // The totals average is recomputed from all sales rather than averaged from row averages;
        // participation shows 100 unless the grand net is zero.
        t.Totals("Total", docsN, rows.Sum(r => r.returns), rows.Sum(r => r.refunded), total,
            docsN == 0 ? 0 : sales.Where(s => s.Kind == SaleKind.Sale).Sum(s => s.Total) / docsN,
            rows.Sum(r => r.profit), total == 0 ? 0 : 100);
        t.Kpi("Venta neta", total, kind: ExportColumnKind.Money, tone: "success");
        t.Kpi("Vendedores", rows.Count);
        // Rows are sorted by net descending, so `rows[0]` is the top seller; the count check
        // avoids indexing an empty list.
        if (rows.Count > 0) t.Kpi("Mejor vendedor: " + rows[0].name, rows[0].net, kind: ExportColumnKind.Money);
        return t;
    }

    // ============================================================ Ventas por cajero
    private async Task<ReportTable> SalesByCashierAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var sales = await SalesAsync(c, ct);
        var t = new ReportTable(def.Key, def.Title).Text("Cajero").Number("Ventas").Number("Devoluciones")
            .Money("Valor devuelto").Money("Venta neta").Money("Ticket promedio").Money("Utilidad").Number("Participación %");
        var total = sales.Sum(s => s.Sign * s.Total);
        // Groups by the registering user, and the displayed name comes from that user's most
        // recent sale.
        var rows = sales.GroupBy(s => s.UserId)
            .Select(g =>
            {
                var docs = g.Count(s => s.Kind == SaleKind.Sale);
                var net = g.Sum(s => s.Sign * s.Total);
                return (name: g.OrderByDescending(s => s.IssuedUtc).First().UserName, docs,
                    returns: g.Count(s => s.Kind == SaleKind.Return),
                    refunded: g.Where(s => s.Kind == SaleKind.Return).Sum(s => s.Total),
                    net, avg: docs == 0 ? 0 : g.Where(s => s.Kind == SaleKind.Sale).Sum(s => s.Total) / docs,
                    profit: g.Sum(s => Net(s)) - g.SelectMany(s => s.Lines.Select(l => Cost(s, l))).Sum());
            }).OrderByDescending(r => r.net).ToList();
        foreach (var r in rows) t.Row(r.name, r.docs, r.returns, r.refunded, r.net, r.avg, r.profit, ReportTable.Share(r.net, total));
        var count = rows.Sum(r => r.docs);
        t.Totals("Total", count, rows.Sum(r => r.returns), rows.Sum(r => r.refunded), total,
            count == 0 ? 0 : sales.Where(s => s.Kind == SaleKind.Sale).Sum(s => s.Total) / count,
            rows.Sum(r => r.profit), total == 0 ? 0m : 100m);
        t.Kpi("Venta neta", total, kind: ExportColumnKind.Money, tone: "success");
        t.Kpi("Cajeros", rows.Count);
        if (rows.Count > 0) t.Kpi("Mayor venta: " + rows[0].name, rows[0].net, kind: ExportColumnKind.Money);
        return t;
    }

    // ============================================================ Ventas por cliente
    private async Task<ReportTable> SalesByCustomerAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        // Loads sales with `byCustomer: true`, so grouping below works on `CustomerId`.
        var sales = await SalesAsync(c, ct, byCustomer: true);
        var t = new ReportTable(def.Key, def.Title).Text("Cliente").Text("Documento")
            .Number("Compras").Number("Devoluciones").Money("Venta neta").Money("Ticket promedio")
            .Date("Última compra").Number("Participación %");
        var total = sales.Sum(s => s.Sign * s.Total);
        var rows = sales.GroupBy(s => s.CustomerId)
            .Select(g =>
            {
                // Name and document are taken from the customer's newest sale, so later changes to
                // either win.
                var any = g.OrderByDescending(s => s.IssuedUtc).First();
                var docs = g.Count(s => s.Kind == SaleKind.Sale);
                return (name: any.CustomerName, document: any.CustomerDocument, docs,
                    returns: g.Count(s => s.Kind == SaleKind.Return),
                    net: g.Sum(s => s.Sign * s.Total),
                    avg: docs == 0 ? 0 : g.Where(s => s.Kind == SaleKind.Sale).Sum(s => s.Total) / docs,
                    last: g.Where(s => s.Kind == SaleKind.Sale).Select(s => (DateTime?)s.IssuedUtc).Max());
            }).OrderByDescending(r => r.net).ToList();
        foreach (var r in rows)
            t.Row(r.name, r.document, r.docs, r.returns, r.net, r.avg, r.last is { } d ? Local(d, c) : null,
                ReportTable.Share(r.net, total));
        // Average ticket and last-purchase date are left empty in the totals row.
        t.Totals("Total", "", rows.Sum(r => r.docs), rows.Sum(r => r.returns), total, null, null,
            total == 0 ? 0m : 100m);
        t.Kpi("Venta neta", total, kind: ExportColumnKind.Money, tone: "success");
        t.Kpi("Clientes", rows.Count);
        return t;
    }

    // ============================================================ Ventas por forma de pago
    private async Task<ReportTable> SalesByPaymentAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var sales = await SalesAsync(c, ct);
        var t = new ReportTable(def.Key, def.Title).Text("Medio de pago").Number("Transacciones")
            .Money("Cobrado").Money("Devuelto").Money("Neto").Number("Participación %");
        // Pairs each payment with its sale, so a sale paid by several methods contributes to
        // several rows and a sale with no payments contributes to none.
        var lines = sales.SelectMany(s => s.Payments.Select(p => (sale: s, p))).ToList();
        var total = lines.Sum(x => x.sale.Sign * x.p.Amount);
        // The stored method name is used when it is not blank; otherwise the label comes from
        // `MethodName(p.Method)`.
        var rows = lines.GroupBy(x => string.IsNullOrWhiteSpace(x.p.MethodName) ? MethodName(x.p.Method) : x.p.MethodName!).Select(g => (
            method: g.Key,
            count: g.Count(x => x.sale.Kind == SaleKind.Sale),
            paid: g.Where(x => x.sale.Kind == SaleKind.Sale).Sum(x => x.p.Amount),
            refunded: g.Where(x => x.sale.Kind == SaleKind.Return).Sum(x => x.p.Amount)))
            .OrderByDescending(r => r.paid - r.refunded).ToList();
        // Row net is paid minus refunded, not Sign-weighted, while `total` uses `Sign`;
        // transaction counts include only `Sale` documents.
        foreach (var r in rows) t.Row(r.method, r.count, r.paid, r.refunded, r.paid - r.refunded,
            ReportTable.Share(r.paid - r.refunded, total));
        t.Totals("Total", rows.Sum(r => r.count), rows.Sum(r => r.paid), rows.Sum(r => r.refunded), total,
            total == 0 ? 0m : 100m);
        t.Kpi("Neto", total, kind: ExportColumnKind.Money, tone: "success");
        // Adds a KPI for each of the three methods with the highest net.
        foreach (var r in rows.Take(3)) t.Kpi(r.method, r.paid - r.refunded, kind: ExportColumnKind.Money);
        return t;
    }

    /// <summary>
    /// Uppercases only the first character, using `Culture`. An empty string is returned
    /// unchanged.
    /// </summary>
    private static string Capital(string s) =>
        s.Length == 0 ? s : char.ToUpper(s[0], Culture) + s[1..];

    // ============================================================ Libro de ventas (con tributo)
    private async Task<ReportTable> SalesBookAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var sales = await SalesAsync(c, ct);
        // Keeps only sales whose customer document passes `IsTaxpayer`; all other sales are left
        // out of the book.
        sales = sales.Where(s => IsTaxpayer(s.CustomerDocument)).ToList();
        // The last seven hidden columns carry customer, tax ID, exempt amount, base and tax values
        // per row; `Row` supplies them after the 23 visible values.
        var t = new ReportTable(def.Key, def.Title)
            .Text("Fecha de la factura").Text("N° de factura de control").Text("No. de factura").Text("No. nota de débito")
            .Text("No. nota de crédito").Text("Tipo de transacción").Text("N° de factura afectada")
            .Text("No. Comprobante de retención").Text("Fecha de Comprobante de  Retención")
            .Money("Total ventas incluyendo el I.V.A").Text("Ventas  internas no gravadas")
            .Money("Ventas de Exportación").Text("N° de cuenta").Money("CxC Proveedor").Money("Compra")
            .Money("IVA Crédito Fiscal").Money("Monto de Ajuste Ref. Crédito").Money("IVA por ajustes de Débitos y/o Créditos")
            .Text("CxC Regional").Text("Ingreso Regional").Text("Especie Regional")
            .Money("Ventas no sujetas a derecho a crédito").Text("Percepciones (Compras Diplomático)")
            // Campos auxiliares (no se exportan):
            .Hidden("_cliente").Hidden("_rif").Hidden("_exento").Hidden("_base").Hidden("_iva").Hidden("_voucher").Hidden("_voucherDate");
        // Rows are emitted in issue order, oldest first.
        var order = sales.OrderBy(s => s.IssuedUtc).ToList();
        foreach (var s in order)
        {
            var sign = s.Sign;
            // Only `Sale` documents fill the invoice number; for other kinds it stays empty.
            var invoice = s.Kind == SaleKind.Sale ? (s.Number ?? "") : "";
            // Zero-rate lines form the exempt amount, Sign-weighted. It is repeated in the hidden
            // `_exento` column on every taxed row for the same sale.
            var exempt = s.Lines.Where(l => l.TaxPercent == 0).Sum(l => l.Total * sign);
            // One row is written per distinct nonzero tax rate on the sale.
            foreach (var g in s.Lines.Where(l => l.TaxPercent > 0).GroupBy(l => l.TaxPercent))
            {
                // Line totals include tax, so the base is total / (1 + rate/100) and the tax is
                // base × rate/100; at 16 %, a total of 116 gives base 100 and tax 16.
                var addPct = 1m + g.Key / 100m;
                var iva = g.Sum(l => l.Total * sign) / addPct * (g.Key / 100m);
                // Tax and base are rounded to two decimals; the credit-adjustment column gets the
                // base only for returns and 0 otherwise.
                t.Row(Local(s.IssuedUtc, c), invoice, "", "",
                    s.Kind == SaleKind.Return ? invoice : "", "01/REG", "",
                    "", "", g.Sum(l => l.Total * sign), "", "", "", "", "", Math.Round(iva, 2),
                    s.Kind == SaleKind.Return ? Math.Round(g.Sum(l => l.Total * sign) / addPct, 2) : 0,
                    0, "", 0, 0, "", 0, s.CustomerName, s.CustomerDocument, exempt,
                    Math.Round(g.Sum(l => l.Total * sign) / addPct, 2), Math.Round(iva, 2), "", "");
            }
            // The exempt portion gets its own row with zero tax, and only when it is nonzero.
            if (exempt != 0)
                t.Row(Local(s.IssuedUtc, c), invoice, "", "",
                    s.Kind == SaleKind.Return ? invoice : "", "01/REG", "",
                    "", "", exempt, "", "", "", "", "", 0, 0, 0, "", 0, 0, "", 0,
                    s.CustomerName, s.CustomerDocument, exempt, 0, 0, "", "");
        }
        // The totals row carries only the label; every other cell is empty.
        t.Totals("Total", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
            "", "", "", "", "", "");
        // Counts sale documents, not rows, since one sale can produce several rows.
        t.Kpi("Operaciones", order.Count);
        return t;
    }

    // ============================================================ Perfil contributivo
    private static bool IsTaxpayer(string document)
    {
        // After `RifPlain`, a taxpayer ID must have exactly 10 characters: a prefix of V, E, J, P,
        // G or C followed by nine ASCII digits.
        var id = Lanverex.Application.Retail.WithholdingVoucherService.RifPlain(document);
        return id.Length == 10 && (id[0] == 'V' || id[0] == 'E' || id[0] == 'J' || id[0] == 'P' || id[0] == 'G' || id[0] == 'C')
               && id[1..].All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Formats with up to two decimals in invariant culture, for example 16 → "16 %" and 8.5 → "8.5
    /// %".
    /// </summary>
    private static string RateLabel(decimal rate) =>
        rate.ToString("0.##", Inv) + " %";
}
