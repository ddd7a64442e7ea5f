/*
 * Builds the sales analysis for a period and its automatic comparison period. It checks the
 * caller's permission and scope, applies the optional branch, register, fiscal status and seller
 * filters, and reads sales from the start of the previous period to the end of the current one.
 * Those sales are grouped into 15-minute UTC slots that feed the comparison KPIs and the trend,
 * and line costs give gross profit. Product, section, cashier and payment-method rankings cover
 * only the current period, with any kind other than a sale subtracted.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Reporting.Business;

/// <summary>
/// Análisis de negocio: ventas por periodo, tendencia (con punto de comparación
/// automático), y rankings —productos más vendidos, secciones, cajeros y formas de
/// pago. Todo en UTC.
/// </summary>
public sealed partial class BusinessAnalysisService
{
    public async Task<SalesAnalysisDto> SalesAnalysisAsync(
        Actor actor, Guid? branchId, Guid? registerId,
        DateOnly from, DateOnly to, bool? electronic, Guid? sellerId, CancellationToken ct)
    {
        // The permission check runs before any scope lookup or data read, so a caller without
        // "reports.view" never reaches the queries.
        actor.Require("reports.view");
        var site = await scope.ForAsync(actor, ct);
        // Branch and register access are checked only when those filters are given; without them
        // the site scope alone limits the data.
        if (branchId is { } b) await scope.RequireBranchAsync(actor, b, ct);
        if (registerId is { } r) await scope.RequireRegisterAsync(actor, r, ct);

        var p = await PeriodAsync(from, to, ct);

        // One half-open range from PrevStartUtc to EndUtc loads both periods, so current and
        // previous figures come from the same filtered query.
        var live = site.Of(data.ReadOnly<Sale>()
            .Where(s => s.IssuedUtc >= p.PrevStartUtc && s.IssuedUtc < p.EndUtc));
        // When true, only electronic sales are kept; when false, every other fiscal status is
        // kept; when null, no filter applies.
        if (electronic is { } el) live = live.Where(s => (s.FiscalStatus == FiscalStatus.Electronic) == el);
        if (registerId is { } reg) live = live.Where(s => s.RegisterId == reg);
        if (sellerId is { } seller) live = live.Where(s => s.SellerId == seller);
        if (branchId is { } br) live = live.Where(s => s.BranchId == br);

        var startUtc = p.StartUtc;
        // Holds only sales from StartUtc on; the rankings use this query, while the KPIs and the
        // trend use both periods.
        var period = live.Where(s => s.IssuedUtc >= startUtc);

        // ── Slots del periodo + previo, con kind, fecha, hora y cuarto de hora (UTC) ──
        var raw = await data.ListAsync(live
            .GroupBy(s => new
            {
                s.Kind,
                Date = s.IssuedUtc.Date,
                s.IssuedUtc.Hour,
                Quarter = s.IssuedUtc.Minute / 15,
            })
            .Select(g => new
            {
                g.Key.Kind,
                g.Key.Date,
                g.Key.Hour,
                g.Key.Quarter,
                Count = g.Count(),
                Total = g.Sum(s => s.Total),
                Base = g.Sum(s => s.BaseTotal),
                Liquor = g.Sum(s => s.LiquorTaxTotal),
                Tax = g.Sum(s => s.TaxTotal),
            }), ct);

        var slots = raw.Select(x =>
        {
            // The grouped date is marked as UTC before the hour and quarter are added. For
            // example, a sale at 14:37 has quarter 37 / 15 = 2, so its slot starts at 14:30.
            var when = DateTime.SpecifyKind(x.Date, DateTimeKind.Utc).AddHours(x.Hour).AddMinutes(x.Quarter * 15);
            return new Slot(x.Kind, when, x.Count, x.Total, x.Base, x.Liquor, x.Tax);
        }).ToList();

        // Costo (en UTC, otro roundtrip): actual/previo → utilidad bruta (vendido al costo).
        var costs = await data.ListAsync(live
            .SelectMany(s => s.Lines.Select(l => new { s.Kind, Current = s.IssuedUtc >= startUtc, Cost = l.UnitCost * l.Quantity }))
            .GroupBy(x => new { x.Kind, x.Current })
            .Select(g => new { g.Key.Kind, g.Key.Current, Cost = g.Sum(x => x.Cost) }), ct);

        // Cost rows whose kind is not Sale are subtracted, so returned goods reduce the net cost.
        decimal CostNet(bool current) => costs.Where(x => x.Current == current)
            .Sum(x => x.Kind == SaleKind.Sale ? x.Cost : -x.Cost);

        // A slot belongs to the current period when its start is at or after StartUtc; earlier
        // slots form the comparison.
        var cur = slots.Where(s => s.When >= p.StartUtc).ToList();
        var prev = slots.Where(s => s.When < p.StartUtc).ToList();

        // Gross profit is net sales without tax minus net cost, rounded to 2 decimals for each
        // period.
        var kpis = new List<CompareKpi>
        {
            new("Venta neta", Net(cur), Net(prev), ExportColumnKind.Money),
            new("Utilidad bruta", Math.Round(NetNoTax(cur) - CostNet(true), 2), Math.Round(NetNoTax(prev) - CostNet(false), 2), ExportColumnKind.Money),
            new("Ventas", SaleCount(cur), SaleCount(prev), ExportColumnKind.Number),
            new("Ticket promedio", Ticket(cur), Ticket(prev), ExportColumnKind.Money),
            new("Devoluciones", NetCredit(cur), NetCredit(prev), ExportColumnKind.Money),
            new("Impuestos generados", Tax(cur), Tax(prev), ExportColumnKind.Money),
        };

        // ── Rankings del periodo ──
        // Por producto (importe en dinero + cantidad vendida con unidad)
        var byProduct = await data.ListAsync(period
            .SelectMany(s => s.Lines.Select(l => new
            {
                s.Kind,
                l.ProductId,
                l.ProductName,
                l.CategoryId,
                l.Unit,
                l.Factor,
                l.Quantity,
                l.Total,
            }))
            .GroupBy(x => new { x.ProductId, x.ProductName, x.CategoryId })
            .Select(g => new
            {
                g.Key.ProductId,
                g.Key.ProductName,
                g.Key.CategoryId,
                Value = g.Sum(x => (x.Kind == SaleKind.Sale ? 1 : -1) * x.Total),
                Qty = g.Sum(x => (x.Kind == SaleKind.Sale ? 1 : -1) * x.Quantity * x.Factor),
                Unit = g.Max(x => x.Factor == 1 ? x.Unit : null),
            }), ct);
        // All category names are loaded so that category ids can be mapped to section names in
        // memory.
        var categories = (await data.ListAsync(data.Query<Category>(), ct)).ToDictionary(c => c.Id, c => c.Name);
        // Rows are regrouped by name alone, which merges different ids that share a name. The
        // label shows the signed quantity times its factor; the unit is taken only from factor-1
        // lines and lowercased, and TrimEnd drops the trailing space when there is no unit.
        var best = Rank(byProduct.GroupBy(x => x.ProductName), x => x.Value,
            g => (Qty(g.Sum(x => x.Qty)) + " " + (g.Select(x => x.Unit).FirstOrDefault(u => u != null) ?? "").ToLowerInvariant()).TrimEnd(), Top);

        // Por sección
        var bySec = byProduct.GroupBy(x => x.CategoryId is { } id && categories.TryGetValue(id, out var n) ? n : "Sin sección");
        // A product with no category id, or with an id missing from the dictionary, falls under
        // "Sin sección". The label counts distinct product ids.
        var sections = Rank(bySec, x => x.Value, g => Count(g.Select(x => x.ProductId).Distinct().Count(), "producto", "productos"), Top);

        // Por cajero (importe + ventas)
        var bySeller = await data.ListAsync(period.GroupBy(s => new { s.UserId, s.UserName }).Select(g => new
        {
            g.Key.UserName,
            Value = g.Sum(s => (s.Kind == SaleKind.Sale ? 1 : -1) * s.Total),
            Tickets = g.Count(s => s.Kind == SaleKind.Sale),
        }), ct);
        // The value counts returns as negative, but the ticket count includes only sales.
        var cashiers = Rank(bySeller.GroupBy(s => s.UserName), s => s.Value, g => Count(g.Sum(s => s.Tickets), "venta", "ventas"), Top);

        // Por forma de pago
        var byPay = await data.ListAsync(period
            .SelectMany(s => s.Payments.Select(pay => new { s.Kind, pay.Method, pay.MethodName, pay.Amount }))
            .GroupBy(x => new { x.Kind, x.Method, x.MethodName })
            .Select(g => new
            {
                g.Key.Kind,
                g.Key.Method,
                g.Key.MethodName,
                Amount = g.Sum(x => x.Amount),
                Count = g.Count(),
            }), ct);
        // A blank method name falls back to MethodName(Method). Amounts are signed by kind, only
        // sale payments are counted, and the list is capped at 6 instead of Top.
        var methods = Rank(byPay.GroupBy(x => string.IsNullOrWhiteSpace(x.MethodName) ? MethodName(x.Method) : x.MethodName),
            x => (x.Kind == SaleKind.Sale ? 1 : -1) * x.Amount,
            g => Count(g.Where(x => x.Kind == SaleKind.Sale).Sum(x => x.Count), "pago", "pagos"), 6);

        // The trend gets every slot from both periods, each total multiplied by its slot's Sign.
        return new SalesAnalysisDto(
            p.From, p.To, p.PrevFrom, p.PrevTo, p.ByMonth,
            kpis,
            Trend(p, slots, s => s.When, s => s.Sign * s.Total, ""),
            best, sections, cashiers, methods);
    }
}
