/*
 * Builds two supplier payables reports from supplier account entries. Each report is a ReportTable
 * with typed columns, rows, a totals row and KPI cards. The aging report sums each supplier's
 * signed entries up to the cutoff into a balance. It hands that balance and the supplier's
 * invoices to Age for the due buckets, and lists suppliers with a positive balance. The statement
 * report walks one supplier's entries in date order, folds everything before the period start into
 * an opening balance, then carries a running balance through each movement.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService
{
    /// <summary>Edades de saldo por proveedor.</summary>
    private async Task<ReportTable> PayablesAgingAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        // Entries have only an upper bound, so each balance covers the supplier's whole history up
        // to the cutoff end.
        var query = data.Query<SupplierAccountEntry>().Where(e => e.OccurredUtc < c.CutoffEndUtc);
        // The optional supplier filter narrows the report to one supplier; without it every
        // supplier with entries is considered.
        if (c.Q.SupplierId is { } only) query = query.Where(e => e.SupplierId == only);
        var entries = await data.ListAsync(query, ct);
        var ids = entries.Select(e => e.SupplierId).Distinct().ToList();
        // Suppliers are fetched in one query for the ids seen in the entries; an id with no match
        // gives a null lookup and that row is dropped below.
        var supplierRows = await data.ListAsync(data.Query<Supplier>().Where(x => ids.Contains(x.Id)), ct);
        var suppliers = supplierRows.ToDictionary(x => x.Id);

        var report = new ReportTable(def.Key, def.Title)
            .Text("Proveedor").Text(CountryFormat.Term("id_tributario", "NIT")).Text("Teléfono")
            .Money("Saldo").Money("Por vencer")
            .Money("1 a 30 días").Money("31 a 60 días").Money("Más de 60 días")
            .Date("Próximo vencimiento").Date("Último pago");
        var rows = entries
            .GroupBy(e => e.SupplierId)
            .Select(g =>
            {
                // Signed already carries each entry's direction, so the balance is a plain sum:
                // invoices of 300 and 200 with a payment of -150 give 350.
                var balance = g.Sum(e => e.Signed);
                var aging = Age(g.Where(e => e.Kind == SupplierEntryKind.Invoice)
                    .Select(e => (e.OccurredUtc, e.Amount, e.DueOn)), balance, c.Cutoff);
                return (
                    Supplier: suppliers.GetValueOrDefault(g.Key),
                    Balance: balance,
                    Aging: aging,
                    LastPayment: g.Where(e => e.Kind == SupplierEntryKind.Payment).Select(e => (DateTime?)e.OccurredUtc).Max());
            })
            .Where(r => r.Balance > 0 && r.Supplier != null)
            .OrderByDescending(r => r.Aging.Over60 + r.Aging.D60 + r.Aging.D30)
            .ThenByDescending(r => r.Balance)
            .ToList();

        foreach (var r in rows)
            report.Row(r.Supplier!.Name, r.Supplier.TaxId ?? "", r.Supplier.Phone ?? "",
                r.Balance, r.Aging.NotDue, r.Aging.D30, r.Aging.D60, r.Aging.Over60,
                r.Aging.NextDue, r.LastPayment is { } lp ? Local(lp, c) : null);
        // Totals and KPIs are summed over the filtered rows, so suppliers dropped above are not
        // counted.
        report.Totals("Total", "", "", rows.Sum(r => r.Balance), rows.Sum(r => r.Aging.NotDue),
            rows.Sum(r => r.Aging.D30), rows.Sum(r => r.Aging.D60), rows.Sum(r => r.Aging.Over60), null, null);
        report.Kpi("Por pagar", rows.Sum(r => r.Balance), ExportColumnKind.Money)
            .Kpi("Vencido", rows.Sum(r => r.Aging.D30 + r.Aging.D60 + r.Aging.Over60), ExportColumnKind.Money, "danger")
            .Kpi("Más de 60 días", rows.Sum(r => r.Aging.Over60), ExportColumnKind.Money, "danger")
            .Kpi("Proveedores", rows.Count, ExportColumnKind.Number);
        return report;
    }

    /// <summary>
    /// Estado de cuenta de proveedor con saldo corrido, con el documento y la factura del
    /// proveedor de cada movimiento.
    /// </summary>
    private async Task<ReportTable> SupplierStatementAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        // A supplier id is required here; .Value throws InvalidOperationException when the query
        // carries none.
        var supplierId = c.Q.SupplierId!.Value;
        var supplier = await data.FirstOrDefaultAsync(data.Query<Supplier>().Where(s => s.Id == supplierId), ct)
            ?? throw new AppException(AppErrorKind.NotFound, "supplier.not_found", "El proveedor no existe.");
        // Entries come back in date order from the start of history up to EndUtc, which the
        // running balance relies on.
        var entries = await data.ListAsync(data.Query<SupplierAccountEntry>()
            .Where(e => e.SupplierId == supplierId && e.OccurredUtc < c.EndUtc)
            .OrderBy(e => e.OccurredUtc), ct);

        // Everything before StartUtc collapses into the opening balance, shown as the first row.
        var opening = entries.Where(e => e.OccurredUtc < c.StartUtc).Sum(e => e.Signed);
        var body = entries.Where(e => e.OccurredUtc >= c.StartUtc).ToList();
        var report = new ReportTable(def.Key, "Estado de cuenta · " + supplier.Name)
            .Date("Fecha").Text("Documento").Text("Factura del proveedor").Text("Concepto")
            .Date("Vence").Money("Cargo").Money("Abono").Money("Saldo");

        var running = opening;
        report.Row(null, "", "", "Saldo anterior", null, null, null, opening);
        foreach (var e in body)
        {
            running += e.Signed;
            // Any kind not listed maps to a voided payment, and only invoices show a due date. A
            // positive Signed goes to the charge column and a negative one to the credit column
            // with its sign flipped: opening 100, an invoice of +50 and a payment of -30 take the
            // running balance to 150, then 120.
            report.Row(
                Local(e.OccurredUtc, c), e.Document, e.InvoiceReference ?? "",
                e.Kind switch
                {
                    SupplierEntryKind.Invoice => "Factura de compra",
                    SupplierEntryKind.Payment => "Pago",
                    SupplierEntryKind.Return => "Devolución o nota crédito",
                    SupplierEntryKind.Correction => "Corrección de compra",
                    _ => "Pago anulado",
                },
                e.Kind == SupplierEntryKind.Invoice ? e.DueOn : null,
                e.Signed > 0 ? e.Signed : 0m, e.Signed < 0 ? -e.Signed : 0m, running);
        }
        // The opening balance plus charges minus credits equals the final running balance, as in
        // 100 + 50 - 30 = 120.
        var charges = body.Where(e => e.Signed > 0).Sum(e => e.Signed);
        var credits = -body.Where(e => e.Signed < 0).Sum(e => e.Signed);
        report.Totals(null, "", "", "Saldo final", null, charges, credits, running);
        report.Kpi("Saldo anterior", opening, ExportColumnKind.Money)
            .Kpi("Cargos", charges, ExportColumnKind.Money, "danger")
            .Kpi("Abonos", credits, ExportColumnKind.Money, "success")
            .Kpi("Saldo final", running, ExportColumnKind.Money, "accent");
        return report;
    }
}
