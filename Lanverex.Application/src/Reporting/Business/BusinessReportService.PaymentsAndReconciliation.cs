/*
 * Builds three business reports: customer credit payments, cash-closing differences, and account
 * reconciliations. The first two narrow a site-scoped query by the context's period and optional
 * filters, load the rows through the data abstraction, and fetch related names in a second query.
 * They then fill a ReportTable with rows, totals, KPIs and notes. The reconciliation report takes
 * its figures from InventoryLedgerAsync, ReconcileReceivablesAsync and ByPartyAsync and only lays
 * out their results, either as one summary of all three or as the document detail of one.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Accounting;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService
{
    /// <summary>
    /// Lists credit-payment receipts issued in the end-exclusive range [StartUtc, EndUtc). The
    /// customer and user filters narrow the list only when set.
    /// </summary>
    private async Task<ReportTable> CustomerPaymentsAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var receipts = c.Site.Of(data.Query<CashReceipt>().Where(r =>
                r.Purpose == ReceiptPurpose.CreditPayment && r.IssuedUtc >= c.StartUtc && r.IssuedUtc < c.EndUtc));
        if (c.Q.CustomerId is { } cu) receipts = receipts.Where(r => r.CustomerId == cu);
        if (c.Q.UserId is { } u) receipts = receipts.Where(r => r.UserId == u);
        var all = await data.ListAsync(receipts, ct);
        var receiptIds = all.Select(r => r.Id).ToList();
        // Voids are looked up by the loaded receipt ids in a second query and removed in memory,
        // so a voided receipt drops out of rows, totals and KPIs alike.
        var voided = (await data.ListAsync(data.Query<DocumentVoid>().Where(v => receiptIds.Contains(v.DocumentId)).Select(v => v.DocumentId), ct)).ToHashSet();
        var list = all.Where(r => !voided.Contains(r.Id)).OrderBy(r => r.IssuedUtc).ToList();
        // Only customers referenced by the remaining receipts are fetched. A receipt without a
        // customer still gets a row, with blank name and document, and the Clientes KPI counts
        // these distinct ids.
        var customerIds = list.Where(r => r.CustomerId.HasValue).Select(r => r.CustomerId!.Value).Distinct().ToList();
        var customers = (await data.ListAsync(data.Query<Customer>().Where(x => customerIds.Contains(x.Id)), ct)).ToDictionary(x => x.Id);
        var t = new ReportTable(def.Key, def.Title).Date("Fecha").Text("Recibo").Text("Cliente").Text("Documento").Text("Medio de pago")
            .Text("Referencia").Text("Usuario").Money("Valor");
        foreach (var r in list)
        {
            var cl = r.CustomerId is { } id ? customers.GetValueOrDefault(id) : null;
            // A stored method name is used when it has text; a blank or whitespace one falls back
            // to the name derived from the method value.
            t.Row(Local(r.IssuedUtc, c), r.Number, cl?.Name ?? "", cl?.DocumentNumber ?? "", string.IsNullOrWhiteSpace(r.MethodName) ? MethodName(r.Method) : r.MethodName, r.Reference ?? "", r.UserName, r.Amount);
        }
        t.Totals(null, "Total", "", "", "", "", "", list.Sum(r => r.Amount));
        t.Kpi("Total abonado", list.Sum(r => r.Amount), ExportColumnKind.Money, "success");
        t.Kpi("Abonos", list.Count);
        t.Kpi("Clientes", customerIds.Count);
        t.Note("No incluye recibos anulados.");
        return t;
    }

    /// <summary>
    /// Gives one row per count line of each closed session whose close time falls in the period.
    /// The user filter matches whoever opened or whoever closed the session.
    /// </summary>
    private async Task<ReportTable> CashDifferencesAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var sessions = c.Site.Of(data.Query<CashSession>().Where(s =>
                s.Status == CashSessionStatus.Closed && s.ClosedUtc >= c.StartUtc && s.ClosedUtc < c.EndUtc));
        if (c.Q.UserId is { } u) sessions = sessions.Where(s => s.OpenedById == u || s.ClosedById == u);
        if (c.Q.RegisterId is { } r) sessions = sessions.Where(s => s.RegisterId == r);
        if (c.Q.BranchId is { } b) sessions = sessions.Where(s => s.BranchId == b);
        var list = await data.ListAsync(sessions, ct);
        var registers = (await data.ListAsync(data.Query<CashRegister>(), ct)).ToDictionary(i => i.Id, j => j.Name);
        var t = new ReportTable(def.Key, def.Title).Text("Cierre").Text("Caja").Text("Abrió").Text("Cerró")
            .Date("Apertura").Date("Cierre").Text("Medio").Money("Esperado").Money("Contado").Money("Diferencia");
        // Expected and counted are converted by the count's rate and rounded to two decimals, so
        // 100 at rate 3.5 shows 350.00. The difference column takes LegalDifference as stored, so
        // it need not equal counted minus expected.
        var rows = list.OrderBy(s => s.ClosedUtc)
        .SelectMany(s => s.Counts.Select(k => (S: s, K: k,
            Expected: Math.Round(k.Expected * k.Rate, 2), Counted: Math.Round(k.Counted * k.Rate, 2), Diff: k.LegalDifference))).ToList();
        foreach (var (s, k, expected, counted, diff) in rows)
            t.Row(s.ZNumber ?? "", Name(registers, s.RegisterId, ""), s.OpenedByName, s.ClosedByName ?? "", Local(s.OpenedUtc, c), s.ClosedUtc is { } d ? Local(d, c) : null,
                MethodName(k.Method) + (k.Currency.Length > 0 ? " " + k.Currency : ""), expected, counted, diff);
        // Totals add the already-rounded per-row amounts.
        t.Totals("Total", "", "", "", null, null, "", rows.Sum(x => x.Expected), rows.Sum(x => x.Counted), rows.Sum(x => x.Diff));
        t.Kpi("Cierres", list.Count);
        // Shortages are the sum of negative differences, so this KPI is negative. Surpluses below
        // are the sum of positive ones.
        t.Kpi("Faltantes", rows.Where(x => x.Diff < 0).Sum(x => x.Diff), ExportColumnKind.Money, "danger");
        t.Kpi("Sobrantes", rows.Where(x => x.Diff > 0).Sum(x => x.Diff), ExportColumnKind.Money, "success");
        // Counts sessions, not lines: a session with several differing count lines is counted
        // once.
        t.Kpi("Cierres con diferencia", rows.Where(x => x.Diff != 0).Select(x => x.S.Id).Distinct().Count(), ExportColumnKind.Number, "accent");
        return t;
    }

    /// <summary>
    /// The grouping picks the view. Null or "resumen" gives the summary, "clientes" gives
    /// receivables, "proveedores" gives suppliers, and any other value falls to the inventory
    /// reconciliation.
    /// </summary>
    private async Task<ReportTable> ReconciliationAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        var pack = await reference.BusinessAsync(ct);
        // The account groups compared come from the business reference pack, read through
        // PostingRules.
        var accounts = PostingRules.Accounts(pack.AccountingAccounts);
        var view = c.Q.Grouping ?? "resumen";
        if (view == "resumen")
        {
            var inventory = await InventoryLedgerAsync(c, AccountGroup(accounts.Inventory), ct);
            var customers = await ReconcileReceivablesAsync(c, AccountGroup(accounts.CustomerCredit), ct);
            var suppliers = await ByPartyAsync(c, AccountGroup(accounts.Suppliers), false, ct);
            var all = new[] { inventory, customers, suppliers };
            var summary = new ReportTable(def.Key, $"Conciliaciones al {c.Cutoff:dd/MM/yyyy}")
                .Text("Concepto").Text("Cuenta").Money("Según operación").Money("Según contabilidad").Money("Diferencia").Number("Documentos con diferencia");
            foreach (var part in all)
                summary.Row(part.Concept, part.Account, part.Operation, part.Ledger, part.Ledger - part.Operation, part.Items.Count + part.Rounded);
            foreach (var part in all)
                summary.Kpi("Diferencia " + part.Account, part.Ledger - part.Operation, ExportColumnKind.Money, Math.Abs(part.Ledger - part.Operation) < 1m ? "success" : "danger");
            summary.Note("Diferencia = saldo contable menos lo que dice la operación. Elija cada conciliación arriba para ver los documentos que la explican.");
            return summary;
        }

        var reconciliation = view switch
        {
            "clientes" => await ReconcileReceivablesAsync(c, AccountGroup(accounts.CustomerCredit), ct),
            "proveedores" => await ByPartyAsync(c, AccountGroup(accounts.Suppliers), false, ct),
            _ => await InventoryLedgerAsync(c, AccountGroup(accounts.Inventory), ct)
        };
        var table = new ReportTable(def.Key, $"{reconciliation.Concept} frente a la {reconciliation.Account} al {c.Cutoff:dd/MM/yyyy}")
            .Text("Causa").Text("Documento").Text("Tipo").Date("Fecha").Text("Tercero")
            .Money("Según operación").Money("Según contabilidad").Money("Diferencia");
        // Items are ordered by cause, then date, then ordinal document text, and capped at
        // MaxReconciliationRows. The KPI and note below still use the full item count.
        foreach (var d in reconciliation.Items.OrderBy(d => d.Cause).ThenBy(d => d.Date).ThenBy(d => d.Document, StringComparer.Ordinal).Take(MaxReconciliationRows))
            table.Row(d.Cause, d.Document, d.Kind, d.Date, d.Party ?? "", d.Operation, d.Ledger, d.Amount);
        // Documents folded into Rounded are shown as one aggregate row with their combined amount,
        // with no individual rows.
        if (reconciliation.Rounded > 0)
            table.Row("Redondeo", $"{reconciliation.Rounded} documentos", "", null, "", null, null, reconciliation.RoundedAmount);
        table.Totals("Diferencia total", "", "", null, "", reconciliation.Operation, reconciliation.Ledger, reconciliation.Ledger - reconciliation.Operation);
        table.Kpi("Según operación", reconciliation.Operation, ExportColumnKind.Money);
        table.Kpi("Saldo " + reconciliation.Account, reconciliation.Ledger, ExportColumnKind.Money);
        table.Kpi("Diferencia", reconciliation.Ledger - reconciliation.Operation, ExportColumnKind.Money, Math.Abs(reconciliation.Ledger - reconciliation.Operation) < 1m ? "success" : "danger");
        table.Kpi("Documentos con diferencia", reconciliation.Items.Count);
        if (reconciliation.Items.Count > MaxReconciliationRows)
            table.Note($"Se muestran los primeros {MaxReconciliationRows:N0} documentos con diferencia.");
        // Uses the same fallback as the switch above, so an unrecognised grouping gets the
        // inventory explanation.
        table.Note(view switch
        {
            "clientes" => "Operación: saldo de la cartera de clientes (ventas a crédito, abonos, devoluciones y deudas manuales).",
            "proveedores" => "Operación: saldo de las cuentas por pagar a proveedores (compras a crédito, pagos, devoluciones y deudas manuales).",
            _ => "Operación: inventario valorizado desde el kardex, al costo de cada movimiento, con la mercancía en tránsito. Es el valor de «Existencias y valor» a esa fecha."
        });
        return table;
    }
}
