/*
 * Builds two receivables reports from customer account entries: an aging table across customers
 * and a running statement for one customer. Both read AccountEntry rows through the data
 * abstraction and use Signed as each entry's effect on the balance. Aging groups the entries by
 * customer, passes the charges to Age, then filters and sorts the groups before writing rows,
 * totals and KPIs. The statement computes an opening balance before the window and accumulates
 * from it. Both take their time bounds from Ctx.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService
{
    // Per customer, one pass over the entries up to the cutoff: split the saldo into
    // not-due / 30 / 60 / 90 / 180 / 360 / >360 from the credit charges' dates and due dates.
    // Result by overdue amount descending, ties by saldo descending.
    private async Task<ReportTable> ReceivablesAgingAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        // The query is still unexecuted, so the optional customer filter is applied before the
        // cutoff and before the single ListAsync call.
        var entries = data.Query<AccountEntry>();
        if (c.Q.CustomerId is { } only)
        { entries = entries.Where(e => e.CustomerId == only); }

        // Every entry kind is loaded because saldo sums all kinds, while aging looks only at
        // charges.
        var cutoffEntries = await data.ListAsync(entries
            .Where(e => e.OccurredUtc < c.CutoffEndUtc), ct);
        // These ids feed one Contains query, so customers are loaded in a single round trip
        // instead of once per group.
        var ids = cutoffEntries.Select(e => e.CustomerId).Distinct().ToList();
        // Customers that no longer exist are not found here and drop out of the rows.
        var customers = (await data.ListAsync(
            data.Query<Customer>().Where(x => ids.Contains(x.Id)), ct))
            .ToDictionary(x => x.Id);

        // Row and Totals fill these 13 columns by position, so their argument order must match
        // this order.
        var t = new ReportTable(def.Key, def.Title)
            .Text("Cliente").Text("Documento").Text("Teléfono")
            .Money("Saldo").Money("Por vencer")
            .Money("1 a 30 días").Money("31 a 60 días").Money("61 a 90 días")
            .Money("91 a 180 días").Money("181 a 360 días").Money("Más de 360 días")
            .Money("Cupo disponible").Date("Último abono");

        var rows = cutoffEntries
            .GroupBy(e => e.CustomerId)
            .Select(g =>
            {
                // A charge of 500 followed by a payment of -200 gives a saldo of 300.
                var saldo = g.Sum(e => e.Signed);
                // Only charges are passed to Age, with their dates and due dates. Payments and
                // other entries reach it only through the net saldo.
                var aging = Age(g
                    .Where(e => e.Kind == AccountEntryKind.Charge)
                    .Select(e => (e.OccurredUtc, e.Amount, e.DueOn)), saldo, c.Cutoff);
                // LatestPayment is null when the group has no Payment entry, because Max over an
                // empty nullable sequence returns null. Rows with a saldo of zero or less are
                // dropped by the filter below, as are rows whose customer is missing.
                return (Customer: customers.GetValueOrDefault(g.Key), Saldo: saldo, aging,
                    LatestPayment: g.Where(e => e.Kind == AccountEntryKind.Payment)
                        .Select(e => (DateTime?)e.OccurredUtc).Max());
            })
            .Where(r => r.Saldo > 0 && r.Customer is not null)
            .OrderByDescending(r => r.aging.Overdue)
            .ThenByDescending(r => r.Saldo)
            .ToList();

        foreach (var (customer, saldo, aging, latest) in rows)
        {
            // The filter above guarantees customer is non-null. A missing phone becomes an empty
            // cell.
            t.Row(customer!.Name, customer.DocumentNumber, customer.Phone ?? "",
                saldo, aging.NotDue, aging.D30, aging.D60, aging.D90, aging.D180,
                aging.D360, aging.Over360, customer.CreditAvailable(saldo),
                latest is { } l ? Local(l, c) : null);
        }

        // Totals add up only the kept rows, so they match the visible table. The credit and
        // last-payment columns get no total.
        t.Totals("Total", "", "", rows.Sum(r => r.Saldo), rows.Sum(r => r.aging.NotDue),
            rows.Sum(r => r.aging.D30), rows.Sum(r => r.aging.D60), rows.Sum(r => r.aging.D90),
            rows.Sum(r => r.aging.D180), rows.Sum(r => r.aging.D360),
            rows.Sum(r => r.aging.Over360), null, null);
        t.Kpi("Por cobrar", rows.Sum(r => r.Saldo), ExportColumnKind.Money);
        t.Kpi("Vencido", rows.Sum(r => r.aging.Overdue), ExportColumnKind.Money, "danger");
        // The 180, 360 and over-360 buckets together cover everything more than 90 days old.
        t.Kpi("Más de 90 días", rows.Sum(r => r.aging.D180 + r.aging.D360 + r.aging.Over360),
            ExportColumnKind.Money, "danger");
        t.Kpi("Clientes", rows.Count, ExportColumnKind.Number);
        return t;
    }

    // One customer's book in date order with its accumulating saldo: a "Saldo
    // anterior" line for everything before the from-day, then every entry.
    // "Vence" is the charge's credit-term due date.
    private async Task<ReportTable> CustomerStatementAsync(ReportDefinition def, Ctx c, CancellationToken ct)
    {
        // The report needs a customer id, and Value throws if it is absent.
        var customerId = c.Q.CustomerId!.Value;
        var customer = await data.FirstOrDefaultAsync(
            data.Query<Customer>().Where(x => x.Id == customerId), ct)
            ?? throw new AppException(AppErrorKind.NotFound, "customer.not_found", "El cliente no existe.");

        // Entries from the start of the book up to EndUtc are loaded in order, so the opening
        // balance can be computed in memory.
        var entries = await data.ListAsync(data.Query<AccountEntry>()
            .Where(e => e.CustomerId == customerId && e.OccurredUtc < c.EndUtc)
            .OrderBy(e => e.OccurredUtc), ct);
        var opening = entries.Where(e => e.OccurredUtc < c.StartUtc).Sum(e => e.Signed);
        // The window is the half-open range from StartUtc up to EndUtc.
        var window = entries.Where(e => e.OccurredUtc >= c.StartUtc).ToList();

        var t = new ReportTable(def.Key, $"Estado de cuenta · {customer.Name}")
            .Date("Fecha").Text("Documento").Text("Concepto").Date("Vence")
            .Money("Cargo").Money("Abono").Money("Saldo");
        // s starts at the opening balance, so each row shows a running saldo. For example, 600
        // plus a charge of 250 gives 850.
        var s = opening;
        t.Row(null, "", "Saldo anterior", null, null, null, opening);
        foreach (var e in window)
        {
            s += e.Signed;
            // Any kind not listed is labeled "Abono anulado". Only charges show a due date, and
            // the sign of the entry decides whether it goes under Cargo or Abono.
            t.Row(Local(e.OccurredUtc, c), e.Document, e.Kind switch
            {
                AccountEntryKind.Charge => "Venta a crédito",
                AccountEntryKind.Payment => "Abono",
                AccountEntryKind.Refund => "Devolución",
                AccountEntryKind.ChargeReversal => "Venta anulada",
                _ => "Abono anulado",
            }, e.Kind == AccountEntryKind.Charge ? e.DueOn : null,
            e.Signed > 0 ? e.Signed : 0m, e.Signed < 0 ? -e.Signed : 0m, s);
        }
        // These are split by sign rather than kind, matching the columns, so opening plus charges
        // minus payments equals s.
        var charges = window.Where(e => e.Signed > 0).Sum(e => e.Signed);
        var payments = -window.Where(e => e.Signed < 0).Sum(e => e.Signed);
        t.Totals(null, "", "Saldo final", null, charges, payments, s);
        t.Kpi("Saldo anterior", opening, ExportColumnKind.Money);
        t.Kpi("Cargos", charges, ExportColumnKind.Money, "danger");
        t.Kpi("Abonos", payments, ExportColumnKind.Money, "success");
        t.Kpi("Saldo final", s, ExportColumnKind.Money, "accent");
        return t;
    }
}
