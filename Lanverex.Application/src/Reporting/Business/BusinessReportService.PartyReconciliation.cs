/*
 * Reconciles supplier-account balances per document against the documents valued up to the cutoff.
 * Ledger entries are summed per document and labeled, then passed with those documents to
 * Reconcile. Any reconciled items still missing a party get the supplier name from a second query.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService
{
    private async Task<Reconciled> ByPartyAsync(Ctx c, string prefix, bool debit, CancellationToken ct)
    {
        var end = c.CutoffEndUtc;
        // Entries without a DocumentId form their own group by Id. Invoices and payment reversals add,
        // all others subtract. ToCutoff counts only entries strictly before the cutoff end.
        var sums = await data.ListAsync(
            data.Query<SupplierAccountEntry>()
                .GroupBy(e => e.DocumentId ?? e.Id)
                .Select(g => new
                {
                    Key = g.Key,
                    Number = g.Max(e => e.Document),
                    When = g.Min(e => e.OccurredUtc),
                    Kind = g.Min(e => (int)e.Kind),
                    ToCutoff = g.Sum(e => e.OccurredUtc < end
                        ? (e.Kind == SupplierEntryKind.Invoice || e.Kind == SupplierEntryKind.PaymentReversal ? e.Amount : -e.Amount)
                        : 0m),
                    All = g.Sum(e => e.Kind == SupplierEntryKind.Invoice || e.Kind == SupplierEntryKind.PaymentReversal ? e.Amount : -e.Amount),
                }), ct);

        // Kind is the group's lowest enum value, so a mixed group takes that kind's label, and any
        // unmatched value falls to "Pago anulado".
        var t = sums.Select(o => new DocValue(o.Key, o.Number ?? "", o.Kind switch
        {
            (int)SupplierEntryKind.Invoice => "Compra a crédito o deuda",
            (int)SupplierEntryKind.Payment => "Pago",
            (int)SupplierEntryKind.Return => "Devolución o nota crédito",
            (int)SupplierEntryKind.Correction => "Corrección o anulación",
            _ => "Pago anulado"
        }, LocalDay(o.When, c), null!, o.ToCutoff, o.All)).ToList();
        var subs = await DocsWithValueAsync(c.Cutoff, true, prefix, ct);
        var r = Reconcile("Proveedores", prefix, t, subs, "Sin movimiento en la cuenta del proveedor");

        var missing = r.Items.Where(d => d.Party is null).Select(d => d.Document).ToHashSet();
        // When every item already has a party, the supplier lookup query is skipped.
        if (missing.Count == 0) return r;

        // Missing document numbers are mapped back to group keys, so the owner query filters on
        // the same DocumentId ?? Id key used for grouping.
        var keys = t.Where(o => missing.Contains(o.Number)).Select(o => o.Key).ToList();
        var owners = await data.ListAsync(
            data.Query<SupplierAccountEntry>()
                .Where(e => keys.Contains(e.DocumentId ?? e.Id))
                .Join(
                    data.Query<Supplier>(), e => e.SupplierId, x => x.Id,
                    (e, x) => new { e.Document, x.Name }),
            ct);
        // DistinctBy keeps one supplier name per document number, which prevents ToDictionary from
        // throwing when several entries share a document.
        var names = owners.DistinctBy(x => x.Document).ToDictionary(x => x.Document, x => x.Name);

        // Existing parties are kept; a null party stays null if no supplier name was found for its
        // document.
        return r with { Items = r.Items.Select(d => d with { Party = d.Party ?? names.GetValueOrDefault(d.Document) }).ToList() };
    }
}
