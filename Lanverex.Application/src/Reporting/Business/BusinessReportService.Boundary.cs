/*
 * Adds notes to a report table when sales or purchases are posted in a different period from the
 * one in which they happened. Two database counts are taken over the same entry query: entries
 * dated inside the period whose source came before it, and entries dated after the period whose
 * source fell within it.
 */
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService
{
    /// <summary>
    /// Avisa cuando un periodo incluye asientos que se causaron fuera de él:
    /// una venta o compra de abril que llega en mayo se registra con ese supuesto
    /// y cae en mayo.
    /// </summary>
    private async Task AvisoFueraDePeriodoAsync(ReportTable t, Ctx c, CancellationToken ct)
    {
        // Only entries with Sequence 0 are counted, and only when they come from sale, purchase or
        // payroll sources.
        IQueryable<JournalEntry> asientos = data.Query<JournalEntry>()
            .Where(e =>
                e.Sequence == 0
                && (e.Source == LedgerSource.Sale || e.Source == LedgerSource.Purchase
                    || e.Source == LedgerSource.Payroll));

        // These remain queries, so the Any checks below run inside each count.
        IQueryable<Sale> sales = data.Query<Sale>();
        IQueryable<PurchaseEntry> purchases = data.Query<PurchaseEntry>();

        // Entry dates are checked against c.From and c.To, while source times are checked against
        // c.StartUtc.
        int seCausaronAntes = await data.CountAsync(
            asientos.Where(e => e.Date >= c.From && e.Date <= c.To).Where(e =>
                sales.Any(s => s.Id == e.SourceId && s.IssuedUtc < c.StartUtc)
                || purchases.Any(p => p.Id == e.SourceId && p.OccurredUtc < c.StartUtc)), ct);

        // A source counts here when its time is at or after StartUtc and strictly before EndUtc,
        // and its entry is dated after To.
        int seCausaronDespues = await data.CountAsync(
            asientos.Where(e => e.Date > c.To).Where(e =>
                sales.Any(s => s.Id == e.SourceId && s.IssuedUtc >= c.StartUtc && s.IssuedUtc < c.EndUtc)
                || purchases.Any(p => p.Id == e.SourceId && p.OccurredUtc >= c.StartUtc && p.OccurredUtc < c.EndUtc)), ct);
        // Each note is written only when its count is above zero.
        if (seCausaronAntes > 0)
            t.Note($"Incluye {seCausaronAntes} ventas o compras de antes del periodo que se causaron en él (llegaron con su mes ya cerrado).");
        if (seCausaronDespues > 0)
            t.Note($"{seCausaronDespues} ventas o compras del periodo se causaron después, porque se registraron con el mes ya cerrado.");
    }
}
