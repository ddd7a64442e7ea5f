/*
 * Builds a per-document inventory ledger from stock movements, excluding transfers, and values
 * each document both up to the cutoff and in total before reconciling it against the documents
 * that carry value.
 */
namespace Lanverex.Application.Reporting.Business;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Inventory;

public sealed partial class BusinessReportService
{
    private async Task<Reconciled> InventoryLedgerAsync(Ctx c, string prefix, CancellationToken ct)
    {
        // Only movements strictly earlier than this instant count toward ToCutoff; later ones
        // still count in All.
        var end = c.CutoffEndUtc;
        // Un libro por documento: se agota lo movido, el documento y todos los
        // renglones que lo articulan, en una sola consulta.
        var movs = data.Query<StockMovement>()
            .Where(m => m.Type != MovementType.TransferOut && m.Type != MovementType.TransferIn)
            .GroupBy(m => m.DocumentId ?? m.Id)
            .Select(g => new
            {
                Key = g.Key,
                Number = g.Max(m => m.DocumentNumber),
                When = g.Min(m => m.OccurredUtc),
                Type = g.Min(m => (int)m.Type),
                ToCutoff = g.Sum(m => m.OccurredUtc < end
                    ? m.Quantity * m.UnitCost
                    : 0m),
                All = g.Sum(m => m.Quantity * m.UnitCost),
            });
        // Movements without a DocumentId are grouped under their own Id, so each forms a one-row
        // document. A document mixing types is named after the lowest enum value.
        var docs = (await data.ListAsync(movs, ct))
            .Select(m => new DocValue(m.Key, m.Number, MovementName((MovementType)m.Type), LocalDay(m.When, c), null!,
                m.ToCutoff, m.All))
            .ToList();
        // The inventory list and the valued-document list for the same cutoff and prefix are
        // passed together to Reconcile.
        return Reconcile("Inventario", prefix, docs, await DocsWithValueAsync(c.Cutoff, false, prefix, ct),
            "Sin movimiento en el kardex");
    }
}
