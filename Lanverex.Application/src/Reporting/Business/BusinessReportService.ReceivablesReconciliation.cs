using Lanverex.Domain.Customers;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService
{
    /// <summary>
    /// Concilia la cartera de clientes contra el mayor por documento a la fecha
    /// de corte. Cada documento suma sus facturas y notas de crédito y resta el
    /// resto de sus partidas, tanto hasta el corte como en total. Las
    /// diferencias sin cliente toman el nombre del cliente de sus partidas.
    /// </summary>
    private async Task<Reconciled> ReconcileReceivablesAsync(Ctx c, string prefix, CancellationToken ct)
    {
        var end = c.CutoffEndUtc;
        // Entries without a DocumentId group on their own Id. Invoices and credit notes add and
        // every other kind subtracts. Entries at or after the cutoff count only in All, never in
        // ToCutoff.
        var rows = await data.ListAsync(
            data.Query<AccountEntry>()
                .GroupBy(e => e.DocumentId ?? e.Id)
                .Select(g => new
                {
                    Key = g.Key,
                    Number = g.Max(e => e.Document),
                    When = g.Min(e => e.OccurredUtc),
                    Kind = g.Min(e => (int)e.Kind),
                    ToCutoff = g.Sum(e => e.OccurredUtc < end
                        ? (e.Kind == AccountEntryKind.Charge || e.Kind == AccountEntryKind.PaymentReversal ? e.Amount : -e.Amount)
                        : 0m),
                    All = g.Sum(e => e.Kind == AccountEntryKind.Charge || e.Kind == AccountEntryKind.PaymentReversal ? e.Amount : -e.Amount)
                }),
            ct);
        // Any kind outside 1–4 gets the last label.
        var docs = rows.Select(r => new DocValue(r.Key, r.Number ?? "", r.Kind switch
        {
            1 => "Venta a crédito o deuda",
            2 => "Abono",
            3 => "Devolución",
            4 => "Deuda anulada",
            _ => "Abono anulado"
        }, LocalDay(r.When, c), null!, r.ToCutoff, r.All)).ToList();

        var reconciled = Reconcile(
            "Cartera de clientes",
            prefix,
            docs,
            await DocsWithValueAsync(c.Cutoff, false, prefix, ct),
            "Sin movimiento en la cartera");

        var missing = reconciled.Items
            .Where(d => d.Party == null)
            .Select(d => d.Document)
            .ToHashSet();
        // When every difference already has a party, the customer query is skipped.
        if (missing.Count == 0)
        {
            return reconciled;
        }

        // Cliente de cada documento sin titular, tomado de sus propias partidas.
        var keys = docs
            .Where(o => missing.Contains(o.Number))
            .Select(o => o.Key)
            .ToList();
        // The inner join drops entries with no matching customer, so a document with only such
        // entries stays without a party.
        var names = await data.ListAsync(
            data.Query<AccountEntry>()
                .Where(e => keys.Contains(e.DocumentId ?? e.Id))
                .Join(data.Query<Customer>(),
                    e => e.CustomerId,
                    x => x.Id,
                    (e, x) => new { e.Document, x.Name }),
            ct);
        // DistinctBy keeps one name per document number, so ToDictionary cannot meet a duplicate
        // key. If a document names several customers, row order decides which name is kept.
        var owners = names
            .DistinctBy(x => x.Document)
            .ToDictionary(x => x.Document, x => x.Name);

        return reconciled with
        {
            Items = reconciled.Items
                .Select(d => d.Party == null && owners.TryGetValue(d.Document, out var name)
                    ? d with { Party = name }
                    : d)
                .ToList()
        };
    }
}
