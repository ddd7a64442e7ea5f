/*
 * Builds the purchase analysis. It compares net purchases, invoice and supplier counts, returns
 * and deductible VAT between the chosen period and the previous one. It also adds trends, supplier
 * and product rankings, a purchases-versus-sales series and the aging of what is owed to
 * suppliers. Purchases and returns are loaded once for both periods, limited to the actor's sites,
 * and then split in memory at the period start. The optional electronic flag narrows purchases,
 * returns and sales to the same kind of document before any figure is computed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessAnalysisService
{
    /// <summary>Análisis de compras: comparativo, tendencias, proveedores, productos y deuda.</summary>
    public async Task<PurchaseAnalysisDto> PurchaseAnalysisAsync(Actor actor, DateOnly from, DateOnly to, Guid? supplierId, bool? electronic, CancellationToken ct)
    {
        actor.Require("reports.view");
        var sf = await sites.ForAsync(actor, ct);
        var period = await PeriodAsync(from, to, ct);
        IQueryable<PurchaseEntry> purchases = data.Query<PurchaseEntry>()
            .Where(x => x.OccurredUtc >= period.PrevStartUtc && x.OccurredUtc < period.EndUtc);
        purchases = sf.Of(purchases);
        // The range runs from PrevStartUtc up to EndUtc, so one query feeds both the current and
        // the previous figures.
        var allPurchases = await data.ListAsync(purchases, ct);
        IQueryable<PurchaseReturn> returns = data.Query<PurchaseReturn>()
            .Where(x => x.OccurredUtc >= period.PrevStartUtc && x.OccurredUtc < period.EndUtc);
        returns = sf.Of(returns);
        var allReturns = await data.ListAsync(returns, ct);
        IQueryable<Sale> sales = sf.Of(data.Query<Sale>().Where(s => s.IssuedUtc >= period.StartUtc && s.IssuedUtc < period.EndUtc));
        if (electronic.HasValue)
        {
            // A return takes its kind from the purchase it points to, so those purchases are
            // looked up by id without the date range; a return with no linked purchase counts as
            // not coming from a POS ticket.
            var ids = allReturns.Where(x => x.PurchaseEntryId.HasValue).Select(x => x.PurchaseEntryId!.Value).Distinct().ToList();
            var tickets = await data.ListAsync(data.Query<PurchaseEntry>().Where(x => ids.Contains(x.Id) && x.PosTicket).Select(x => x.Id), ct);
            var pos = tickets.ToHashSet();
            // POS-ticket purchases are the non-electronic ones: electronic true keeps purchases
            // without PosTicket, and false keeps only tickets.
            allPurchases = allPurchases.Where(x => x.PosTicket != electronic.Value).ToList();
            allReturns = allReturns.Where(x => (x.PurchaseEntryId is { } id && pos.Contains(id)) != electronic.Value).ToList();
            sales = sales.Where(s => (s.FiscalStatus == FiscalStatus.Electronic) == electronic.Value);
        }
        var sold = await data.ListAsync(sales, ct);
        var purchase = allPurchases.Where(x => x.OccurredUtc >= period.StartUtc).ToList();
        var previous = allPurchases.Where(x => x.OccurredUtc < period.StartUtc).ToList();
        var purchaseReturns = allReturns.Where(x => x.OccurredUtc >= period.StartUtc).ToList();
        var previousReturns = allReturns.Where(x => x.OccurredUtc < period.StartUtc).ToList();
        List<CompareKpi> kpi =
        [
            new("Compras netas", purchase.Sum(x => x.Total) - Returned(purchaseReturns), previous.Sum(x => x.Total) - Returned(previousReturns), ExportColumnKind.Money),
            new("Facturas", purchase.Count, previous.Count),
            new("Proveedores", purchase.Select(x => x.SupplierName).Distinct().Count(), previous.Select(x => x.SupplierName).Distinct().Count()),
            new("Devoluciones y notas", Returned(purchaseReturns), Returned(previousReturns), ExportColumnKind.Money),
            new("IVA descontable", NetTax(purchase, purchaseReturns), NetTax(previous, previousReturns), ExportColumnKind.Money)
        ];
        var flow = allPurchases.Select(x => (x.OccurredUtc, Amount: x.Total)).Concat(allReturns.Select(x => (x.OccurredUtc, Amount: -x.Total)));
        // Purchases add and returns subtract, and the flow spans both periods, so this trend also
        // covers the previous period.
        var trend = Trend(period, flow, x => x.OccurredUtc, x => x.Amount);
        var supplier = purchase.Select(x => (x.SupplierName, Amount: x.Total, 1)).Concat(purchaseReturns.Select(x => (x.SupplierName, Amount: -x.Total, 0)));
        var rSup = Rank(supplier.GroupBy(x => x.SupplierName), x => x.Amount, x => x.Key, Top);
        // Lines are grouped by code and name, and a line without a code uses its name twice.
        // Example: code A1 with name Arroz gives "A1|Arroz"; with no code it gives "Arroz|Arroz".
        var lines = purchase.SelectMany(x => x.Lines).GroupBy(x => (x.ProductCode is null or "" ? x.ProductName : x.ProductCode) + "|" + x.ProductName);
        var rItem = Rank(lines, x => x.Total, x => x.Key, Top);
        var purchaseDaily = Trend(period, flow.Where(x => x.OccurredUtc >= period.StartUtc), x => x.OccurredUtc, x => x.Amount);
        var soldTrend = Trend(period, sold, x => x.IssuedUtc, x => x.Sign * x.Total);
        // Pairs each purchase point with the sales point at the same position; both series come
        // from Trend over the same period.
        TrendPoint Shift(TrendPoint point, int i) => point with { Compare = soldTrend[i].Value };
        var purchaseMonthly = purchaseDaily.Select(Shift).ToList();
        // Supplier balances use every account entry, with no site or date filter.
        var entries = await data.ListAsync(data.Query<SupplierAccountEntry>(), ct);
        decimal future = 0, current = 0, thirty = 0, old = 0;
        foreach (var bySupplier in entries.GroupBy(x => x.SupplierId))
        {
            var balance = bySupplier.Sum(x => x.Signed);
            if (balance <= 0) continue;
            // The newest charges absorb the balance first, so the oldest charges count as already
            // paid. Example: a balance of 150, a newest charge of 100 due 10 days ago and an older
            // one of 80 due 45 days ago put 100 in 1-30 and 50 in 31-60.
            foreach (var item in bySupplier.Where(x => x.Signed > 0).OrderByDescending(x => x.OccurredUtc))
            {
                if (balance <= 0) break;
                var pending = Math.Min(item.Amount, balance);
                balance -= pending;
                // Charges with no due date count as 0 days and land in the first bucket, as do
                // charges not yet due.
                var days = item.DueOn is { } due ? period.Today.DayNumber - due.DayNumber : 0;
                if (days <= 0) future += pending;
                else if (days <= 30) current += pending;
                else if (days <= 60) thirty += pending;
                else old += pending;
            }
            // Any balance left after all charges also goes to the first bucket.
            future += Math.Max(0, balance);
        }
        var debt = future + current + thirty + old;
        RankItem Aging(string label, decimal value) => new(label, value, Math.Round(value * 100 / debt, 1));
        // The list is empty when nothing is owed, which avoids dividing by zero in the
        // percentages; each percentage is rounded to one decimal.
        List<RankItem> aging = debt == 0
            ? []
            :
            [
                Aging("Hoy", future), Aging("1-30 días", current), Aging("31-60 días", thirty), Aging("> 60 días", old)
            ];
        return new(period.From, period.To, period.PrevFrom, period.PrevTo, period.ByMonth, kpi, trend, rSup, rItem, purchaseMonthly, aging);
    }
}
