using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

// Out of the build: members that stand twice in ReportService; the copy built is named beside each.
public sealed partial class ReportService
{

    // Built: DashboardAsync in ReportService.Dashboard.cs, on Contracts' DashboardDto (today's total, documents, average ticket, returns, open sessions, top products, hours, last week); this one builds a (today, week, month, trend) shape DashboardDto lacks.
    public async Task<DashboardDto> DashboardAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("reports.view");
        var business = await reference.BusinessAsync(ct);
        var tz = business.TimeZoneId;
        var now = DateOnly.FromDateTime(clock.ToLocal(clock.UtcNow, tz));

        var today = await SummaryAsync(now, now, tz, ct);
        // The week covers today and the six days before it, and the month runs from the 1st to
        // today.
        var week = await SummaryAsync(now.AddDays(-6), now, tz, ct);
        var month = await SummaryAsync(new DateOnly(now.Year, now.Month, 1), now, tz, ct);
        var daily = await RowsAsync(now.AddDays(-6), now, tz, ct);
        // The trend always has seven entries, oldest first. A day without sales still gets a row
        // built from no sales.
        var trend = Enumerable.Range(0, 7).Select(i => now.AddDays(-6 + i))
            .Select(d => ToRow(d.ToString("yyyy-MM-dd"), d.ToString("ddd d MMM"),
                daily.Where(r => DateOnly.FromDateTime(clock.ToLocal(r.IssuedUtc, tz)) == d))).ToList();

        return new DashboardDto(today, week, month, trend);
    }

    // Built: TaxesAsync in ReportService.Taxes.cs (Contracts' TaxReportDto: rows by tax code, internal and electronic totals, purchases, retentions); this one names BusinessProfile.VatCondition, ComputeTax and purchase-document rows found nowhere.
    /// <summary>IVA de ventas y de compras por tarifa, con el detalle de los
    /// documentos de compra y de las devoluciones del período.</summary>
    public async Task<TaxReportDto> TaxesAsync(Actor actor, DateOnly from, DateOnly to, bool? electronic = null, CancellationToken ct = default)
    {
        actor.Require("reports.view");
        var business = await reference.BusinessAsync(ct);
        var tz = business.TimeZoneId;
        // The tax book covers every site, whatever the actor's site scope.
        var rows = await RowsAsync(from, to, tz, SiteFilter.Unrestricted, ct);
        var (purchases, returns) = await PurchaseDocumentsAsync(from, to, tz, electronic, ct);
        return new TaxReportDto(from, to, business.VatCondition, ComputeTax(rows), PurchaseTaxes(purchases, returns),
            [.. purchases.Select(p => new TaxPurchaseDocumentRow(p.DocumentType, p.Number, p.Cufe, p.ReceivedUtc, p.SupplierTaxId,
                    p.Supplier == null ? p.Counterparty.Name : p.Supplier.Name,
                    p.DocumentType is DocumentType.CompraElectronica or DocumentType.NotaDebito ? p.Total : -p.Total,
                    p.TaxTotal, p.RetentionTotal,
                    p.ReceptionStatus.ToString(), p.ReceptionRejection,
                    p.Retentions.Select(r => new TaxRetentionRow((RetentionType)r.Kind, r.Amount)).ToList()))],
            [.. returns.Select(x => new TaxPurchaseReturnRow(x.Ret.Id, x.Ret.PurchaseEntryId, x.P.Cufe, x.Ret.ReturnedOn, x.Ret.ElectronicNumber, x.Ret.Reason,
                    -Math.Round(x.Ret.Subtotal + x.Ret.ChargesTotal, 2), -x.Ret.TaxTotal, -x.Ret.RetentionTotal,
                    supplierTaxId: x.P.SupplierTaxId,
                    supplierName: x.P.Supplier == null ? x.P.Counterparty.Name : x.P.Supplier.Name))]);
    }

    // Built: PurchasesAsync in ReportService.Purchases.cs (Domain's PurchaseEntry and PurchaseReturn: OccurredUtc, SupplierId, the site filter); this one names reception status, CUFE, document types and IClock.ToUtc found nowhere.
    /// <summary>Compras no anuladas del rango (las electrónicas, solo si fueron
    /// aceptadas) y las devoluciones de ese mismo período.</summary>
    internal async Task<(List<PurchaseEntry> Purchases, List<(PurchaseReturn Ret, PurchaseEntry P)> Returns)> PurchaseDocumentsAsync(DateOnly from, DateOnly to, string tz, bool? electronic, CancellationToken ct, Guid? supplierId = null, SiteFilter? site = null)
    {
        var f = from.ToDateTime(TimeOnly.MinValue);
        // The upper bound is midnight after the last local day, used exclusively, so a one-day
        // range spans a full local day in UTC.
        var t = to.AddDays(1).ToDateTime(TimeOnly.MinValue);
        var fromUtc = clock.ToUtc(f, tz);
        var toUtc = clock.ToUtc(t, tz);
        // Electronic purchases count only after their reception is approved. The electronic flag
        // keeps only electronic or only non-electronic documents, and null keeps both.
        var purchases = await data.ListAsync(data.Query<PurchaseEntry>().Where(p =>
                !p.Voided
                && p.ReceivedUtc >= fromUtc
                && p.ReceivedUtc < toUtc
                && (p.DocumentType != DocumentType.CompraElectronica
                    || p.ReceptionStatus == PurchaseReceptionStatus.Approved)
                && (electronic == null
                    || (p.DocumentType == DocumentType.CompraElectronica) == electronic)
                && (supplierId == null || p.CounterpartyId == supplierId)
                && (site == null || site.Includes(p.LocationId))), ct);
        // Returns are filtered on their local date, with both ends inclusive. A return counts as
        // electronic when it has an electronic number.
        var returns = await data.ListAsync(data.Query<PurchaseReturn>().Where(r =>
                r.ReturnedOn >= from
                && r.ReturnedOn <= to
                && (electronic == null
                    || (r.ElectronicNumber != null) == electronic)
                && (supplierId == null || r.Entry.CounterpartyId == supplierId)
                && (site == null || site.Includes(r.Entry.LocationId))), ct);
        return (purchases, [.. returns.Select(r => (r, r.Entry))]);
    }

    // Built: LiveAsync in ReportService.Live.cs (Contracts' LiveDashboardDto); this one names WasteEntry, WasteLive and FeedItem, found nowhere.
    /// <summary>Tablero en vivo: total del día, ventas por cajero, mermas y las
    /// últimas ventas del día.</summary>
    public async Task<LiveDashboardDto> LiveAsync(Actor actor, CancellationToken ct = default, SalesScope? scope = null)
    {
        actor.Require("reports.view");
        var site = await sites.ForSalesAsync(actor, scope, ct);
        var business = await reference.BusinessAsync(ct);
        var tz = business.TimeZoneId;
        var now = DateOnly.FromDateTime(clock.ToLocal(clock.UtcNow, tz));
        var day = (await RowsAsync(now, now, tz)).Where(r => site.Includes(r.LocationId)).ToList();
        var perCashier = day
            .GroupBy(r => r.Cashier).Select(g => ToRow(g.Key, g.Key, g)).OrderByDescending(r => r.Total).ToList();
        var waste = await data.ListAsync(data.Query<WasteEntry>().Where(x => !x.CancelledByIncident && !x.Voided && site.Includes(x.LocationId)), ct);
        return new LiveDashboardDto(ToRow("today", "Hoy", day), perCashier,
            clock.UtcNow, [.. waste.Select(w => new WasteLive(w.Quantity, w.Cost, w.Kind))],
            [.. day.OrderByDescending(r => r.IssuedUtc).Take(8).Select(r => new FeedItem("sale", r.IssuedUtc, r.Email + " · " + r.DocumentNumber, "venta", r.Total))]);
    }
}
