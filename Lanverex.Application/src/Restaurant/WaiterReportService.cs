/*
 * Builds waiter reports from sale and dining-order data: a per-waiter performance table, a
 * per-waiter product list, and a tip settlement that splits the period's tips between waiters and
 * the kitchen. Each report first turns the local date range into a half-open UTC interval through
 * RangeAsync. Waiter names come from CatalogAsync first, then from the name stored on the sale.
 * GetSettlementAsync works out what is owed, and the TipPayout rows it reads turn shares into paid
 * and pending amounts. PayAsync recomputes that settlement inside a transaction, checks each
 * payment against its pending amount, records a cash-out movement, a TipPayout row and an audit
 * entry, then returns a fresh settlement.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Application.Restaurant;

/// <summary>
/// Rendimiento por mesero y propinas. Ventas, cuentas y platos salen de la venta (que guarda al
/// mesero de cada una); mesas ABIERTAS y platos ANULADOS salen de la comanda, porque eso la venta
/// no lo sabe. El reparto de propinas es por puntos, no por mesas.
/// </summary>
public sealed class WaiterReportService(
    IDataStore data, IUnitOfWork uow, ITransactionRunner tx, IClock clock,
    IAuditLog audit, ReferenceData reference, CashService cash)
{
    /// <summary>
    /// Action key written on the audit entry for each tip payment.
    /// </summary>
    public const string TipsPaid = "restaurant.tips_paid";
    /// <summary>
    /// Display name for sales and voids with no waiter; that row never receives a tip share.
    /// </summary>
    public const string NoWaiter = "SIN MESERO";
    /// <summary>
    /// Display name of the kitchen row in the settlement. PayAsync also uses it to tell the kitchen
    /// row apart from the no-waiter row, since both carry a null WaiterId.
    /// </summary>
    public const string Kitchen = "COCINA";
    /// <summary>
    /// Account code the cash-out concept for tip payments must carry; PayAsync refuses to pay
    /// without such a concept.
    /// </summary>
    private const string TipsAccount = "281505";

    public async Task<WaiterPerformanceDto> GetPerformanceAsync(Actor actor, DateOnly from, DateOnly to,
        CancellationToken ct = default)
    {
        actor.Require("reports.view");
        // Half-open interval: a sale issued exactly at end belongs to the day after the period.
        var (start, end) = await RangeAsync(from, to, ct);

        // Ventas con mesero o de mesa: base de cuentas, ventas y propinas.
        var sales = await data.ListAsync(data.Query<Sale>()
            .Where(s => s.IssuedUtc >= start && s.IssuedUtc < end && s.Kind == SaleKind.Sale
                        && (s.WaiterId != null || s.DiningOrderId != null))
            .Select(s => new SaleRow(s.Id, s.WaiterId, s.WaiterName, s.DiningOrderId, s.Total, s.Tip)), ct);
        // Used to fetch the items paid by these sales and, below, to map each paid item back to
        // its sale's waiter.
        var saleIds = sales.Select(s => s.Id).ToList();

        // Counter sales have no dining order and add nothing to this lookup.
        var orderIds = sales.Where(s => s.OrderId != null).Select(s => s.OrderId!.Value).Distinct().ToList();
        var orderList = await data.ListAsync(data.Query<DiningOrder>().Where(o => orderIds.Contains(o.Id)), ct);
        var orders = orderList.ToDictionary(o => o.Id);

        // Platos de cuentas de mesa, por la venta que los cobró.
        var paidItems = await data.ListAsync(data.Query<DiningOrderItem>()
            .Where(i => i.PaidSaleId != null && saleIds.Contains(i.PaidSaleId!.Value)), ct);

        // Platos anulados: por la FECHA de la anulación (caen en el periodo en que se anuló).
        var voided = await data.ListAsync(data.Query<DiningOrderItem>()
            .Where(i => i.Status == OrderItemStatus.Voided
                        && i.VoidedUtc >= start && i.VoidedUtc < end), ct);
        // Voided items may belong to orders not paid in the period, so their orders are loaded
        // separately to learn the waiter; orders already loaded are skipped.
        var voidOrderIds = voided.Select(i => i.OrderId).Distinct().Where(id => !orders.ContainsKey(id)).ToList();
        var voidOrders = await data.ListAsync(data.Query<DiningOrder>().Where(o => voidOrderIds.Contains(o.Id)), ct);
        foreach (var o in voidOrders) orders[o.Id] = o;

        // Mesas ABIERTAS por mesero (estado actual).
        var openOrders = await data.ListAsync(data.Query<DiningOrder>()
            .Where(o => o.Status == DiningOrderStatus.Open || o.Status == DiningOrderStatus.BillRequested)
            .Select(o => o.WaiterId), ct);
        // Counts tables that are open or have the bill requested right now, per waiter, regardless
        // of the report period.
        var openByWaiter = openOrders.GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());

        var catalog = await CatalogAsync(ct);

        // MESERO DEL PLATO: el de la VENTA que lo cobró.
        var saleWaiter = sales.ToDictionary(s => s.Id, s => s.WaiterId);

        // One row per distinct waiter key seen on a sale or on the order of a voided item, so a
        // waiter with voids but no sales still gets a row. The null key gathers everything without
        // a waiter.
        var rows = sales
            .Select(s => s.WaiterId)
            .Concat(voided.Select(i => orders.GetValueOrDefault(i.OrderId)?.WaiterId))
            .Distinct()
            .ToList()
            .Select(key =>
            {
                var cuentas = sales.Where(s => s.WaiterId == key).ToList();
                // The catalog name wins, then the name stored on the waiter's first sale, then the
                // waiter name on the order of one of their voided items.
                var name = catalog.GetValueOrDefault(key ?? Guid.Empty)?.Name
                    ?? cuentas.FirstOrDefault()?.WaiterName
                    ?? voided.Select(i => orders.GetValueOrDefault(i.OrderId))
                        .FirstOrDefault(o => o == null ? key == null : o.WaiterId == key)?.WaiterName
                    ?? NoWaiter;
                var total = cuentas.Sum(s => s.Total);
                // A sale without a dining order stands for its own table, keyed by the sale id;
                // several sales paying the same order count as one table.
                var mesas = cuentas.Select(s => s.OrderId ?? s.Id).Distinct().ToList();
                var known = mesas.Select(id => orders.GetValueOrDefault(id)).Where(o => o != null).Select(o => o!).ToList();

                // Comensales de la comanda; una cuenta sin comanda cuenta por uno.
                var seated = known.Sum(o => o.Guests) + mesas.Count(id => !orders.ContainsKey(id));
                // Paid items are credited to the waiter of the sale that collected them, while
                // voids below follow the waiter of the order.
                var cobradas = paidItems.Where(i => saleWaiter.GetValueOrDefault(i.PaidSaleId!.Value) == key).ToList();
                var cerradas = known.Where(o => o.ClosedUtc != null).ToList();

                // Wait from opening the table to the first item sent to the kitchen. Orders with
                // nothing sent yield null and are dropped, as are negative times.
                var minutes = known.Select(o =>
                    {
                        // DefaultIfEmpty makes Min return default(DateTime) instead of throwing
                        // when no item was sent; that default is the marker checked on the next
                        // line.
                        var first = o.Items.Where(i => i.SentUtc != null).Select(i => i.SentUtc!.Value).DefaultIfEmpty().Min();
                        return first == default ? null : (double?)(first - o.OpenedUtc).TotalMinutes;
                    })
                    .Where(m => m != null && m >= 0).Select(m => m!.Value).ToList();

                // Kitchen time per item, from sent to ready, only for items that carry both
                // stamps.
                var cooking = known.SelectMany(o => o.Items)
                    .Where(i => i.SentUtc != null && i.ReadyUtc != null)
                    .Select(i => (i.ReadyUtc!.Value - i.SentUtc!.Value).TotalMinutes)
                    .Where(m => m >= 0).ToList();

                // A voided item whose order could not be loaded falls to the null-waiter row.
                var voidedBy = voided.Where(i =>
                {
                    var order = orders.GetValueOrDefault(i.OrderId);
                    return order == null ? key == null : order.WaiterId == key;
                }).ToList();
                var courtesies = cobradas.Where(i => i.IsCourtesy).ToList();
                var tips = cuentas.Sum(s => s.Tip);

                // Each average returns 0 when its divisor is zero. Tip percent example: tips of
                // 1,500 on sales of 30,000 gives 5.0.
                return new WaiterPerformanceRow(
                    key,
                    catalog.GetValueOrDefault(key ?? Guid.Empty)?.Code ?? "",
                    name,

                    total,
                    mesas.Count,
                    cuentas.Count,
                    seated,
                    mesas.Count == 0 ? 0 : Round(total / mesas.Count),
                    seated == 0 ? 0 : Round(total / seated),
                    tips,
                    total == 0 ? 0 : Math.Round(tips * 100m / total, 1),

                    cobradas.Where(i => !i.IsCourtesy).Sum(i => i.Quantity),
                    Average(cerradas.Select(o =>
                        (o.ClosedUtc!.Value - o.OpenedUtc).TotalMinutes)),
                    Average(minutes),
                    Average(cooking),

                    voidedBy.Count,
                    voidedBy.Sum(i => Math.Round(i.Quantity * i.UnitPrice, 2)),
                    courtesies.Count,
                    courtesies.Sum(i => Math.Round(i.Quantity * i.UnitPrice, 2)),

                    key == null ? 0 : openByWaiter.GetValueOrDefault(key.Value)
                );
            })
            .OrderByDescending(r => r.Sales)
            .ThenBy(r => r.Name)
            .ToList();

        // Grand totals add up all rows, the no-waiter row included.
        return new WaiterPerformanceDto(from, to, rows,
            rows.Sum(r => r.Sales), rows.Sum(r => r.Orders), rows.Sum(r => r.Tips));
    }

    public async Task<IReadOnlyList<WaiterProductRow>> GetProductsAsync(Actor actor, Guid? waiterId,
        DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        actor.Require("reports.view");
        var (start, end) = await RangeAsync(from, to, ct);
        // Only dining-order sales count. When waiterId is null the filter selects sales with no
        // waiter.
        var saleIds = await data.ListAsync(data.Query<Sale>()
            .Where(s => s.IssuedUtc >= start && s.IssuedUtc < end && s.Kind == SaleKind.Sale
                && s.DiningOrderId != null && s.WaiterId == waiterId)
            .Select(s => s.Id), ct);
        var paid = await data.ListAsync(data.Query<DiningOrderItem>()
            .Where(i => i.PaidSaleId != null && saleIds.Contains(i.PaidSaleId!.Value)), ct);
        // Items are grouped by product name, so two products sharing a name merge into one line.
        return paid
            .GroupBy(i => i.ProductName)
            .Select(g => new WaiterProductRow(g.Key, g.Sum(i => i.Quantity), g.Sum(i => i.Total)))
            .OrderByDescending(r => r.Quantity).ThenByDescending(r => r.Total).ToList();
    }

    // ---------------------------------------------------------------- settlement (propinas)

    /// <summary>
    /// A quién se le debe cada peso de propina del periodo: lo de cada mesero y lo que le toca a
    /// cocina, con lo ya pagado y lo pendiente.
    /// </summary>
    public async Task<TipSettlementDto> GetSettlementAsync(Actor actor, DateOnly from, DateOnly to,
        CancellationToken ct = default)
    {
        // La liquidación la pueden ver quienes ven reportes o quienes pagan las propinas.
        if (!actor.Has("reports.view")) actor.Require("waiters.manage");

        // An inverted period is rejected before any query runs.
        if (to < from) throw new AppException(AppErrorKind.Validation, "report.period",
            "El periodo no es válido.");

        var business = await reference.BusinessAsync(ct);
        var (start, end) = await RangeAsync(from, to, ct);

        var sales = await data.ListAsync(data.Query<Sale>()
            .Where(s => s.IssuedUtc >= start && s.IssuedUtc < end && s.Kind == SaleKind.Sale
                && (s.WaiterId != null || s.Tip > decimal.Zero)), ct);

        var catalog = await CatalogAsync(ct);

        // Only payouts whose own period lies inside the requested one are counted; a payout
        // recorded for a wider period does not show here.
        var payouts = await data.ListAsync(data.Query<TipPayout>()
            .Where(p => p.From >= from && p.To <= to), ct);

        // Percent to fraction: 10 becomes 0.10.
        var kitchenRate = business.KitchenTipPercent / 100m;
        var split = business.TipSplit;

        var groups = sales.GroupBy(s => s.WaiterId).Select(g =>
        {
            var tips = g.Sum(s => s.Tip);
            // Lo que NO vino en efectivo.
            var other = g.Sum(s => OtherTip(s));
            // The no-waiter group gets zero points, and a waiter missing from the catalog counts
            // as one point.
            var points = g.Key == null
                ? decimal.Zero
                : (catalog.GetValueOrDefault(g.Key.Value)?.TipPoints ?? decimal.One);
            return new
            {
                WaiterId = g.Key,
                Name = catalog.GetValueOrDefault(g.Key ?? Guid.Empty)?.Name ?? g.First().WaiterName ?? NoWaiter,
                Bills = g.Count(),
                Sales = g.Sum(s => s.Total),
                Tips = tips,
                Other = other,
                Points = points
            };
        }).ToList();

        var tipsTotal = groups.Sum(g => g.Tips);
        // Provisional kitchen cut; it is recomputed below from the waiter shares.
        var kitchenTotal = Round(tipsTotal * kitchenRate);

        // Waiters with zero points are left out of the split, so their tips end up in the kitchen
        // remainder.
        var eligible = groups.Where(g => g.WaiterId != null && g.Points > decimal.Zero).ToList();
        var totalPoints = eligible.Sum(g => g.Points);
        var unassigned = groups.Where(g => g.WaiterId == null).Sum(g => g.Tips);
        // In Pool mode all tips net of the kitchen cut are split by points. In other modes only
        // the no-waiter tips net of their own cut are split by points, and each waiter keeps their
        // own tips below. Pool example: tips 10,000 at 10% leave 1,000 for the kitchen and 9,000
        // to share, so points 2 and 1 get 6,000 and 3,000.
        var poolBase = split != TipSplitMode.Pool
            ? unassigned - Round(unassigned * kitchenRate)
            : tipsTotal - kitchenTotal;
        var pointShares = Distribute(poolBase,
            eligible.Select(g => (g.WaiterId!.Value, g.Points)).ToList(), totalPoints);
        // PerWaiter example: own tips of 3,333 at 10% keep 3,333 − 333 = 3,000, plus any points
        // share of the no-waiter pool.
        var shares = eligible.ToDictionary(g => g.WaiterId!.Value, g =>
            pointShares.GetValueOrDefault(g.WaiterId!.Value)
            + (split == TipSplitMode.PerWaiter ? g.Tips - Round(g.Tips * kitchenRate) : decimal.Zero));

        // El redondeo queda en cocina para que nada quede roto.
        kitchenTotal = tipsTotal - shares.Values.Sum();

        // Payouts with a null WaiterId are kitchen payments.
        decimal PaidTo(Guid? id) => payouts.Where(p => p.WaiterId == id).Sum(p => p.Amount);

        var rows = groups.Select(g =>
        {
            // The no-waiter row only reports what was collected; its share, paid and pending stay
            // zero.
            var share = g.WaiterId == null ? decimal.Zero : shares[g.WaiterId.Value];
            var paid = PaidTo(g.WaiterId);
            return new TipShareRow(g.WaiterId, g.Name, g.Bills, g.Sales, g.Tips,
                g.Tips - g.Other, g.Other, g.Points, share,
                g.WaiterId == null ? decimal.Zero : paid,
                g.WaiterId == null ? decimal.Zero : Math.Max(decimal.Zero, share - paid));
        }).ToList();

        // Pagos a meseros que no tienen ventas en el periodo.
        foreach (var pagado in payouts
            .Where(p => p.WaiterId != null && rows.All(r => r.WaiterId != p.WaiterId))
            .GroupBy(p => p.WaiterId))
        {
            // Only the amount paid is shown; pending is zero because there is no share in the
            // period.
            rows.Add(new TipShareRow(pagado.Key, pagado.First().Name, 0, 0, 0, 0, 0, 0, 0,
                pagado.Sum(p => p.Amount), decimal.Zero));
        }

        // The kitchen row appears when something is owed to it or has already been paid to it.
        if (kitchenTotal > decimal.Zero || PaidTo(null) > decimal.Zero)
        {
            var kitchenPaid = PaidTo(null);
            rows.Add(new TipShareRow(null, Kitchen, 0, 0, 0, 0, 0, 0, kitchenTotal,
                kitchenPaid, Math.Max(decimal.Zero, kitchenTotal - kitchenPaid)));
        }
        // Waiters come first, then the no-waiter row, then the kitchen. Within each block rows
        // sort by share descending, then by name.
        rows = rows.OrderBy(r => r.WaiterId != null ? 0 : (r.Name == Kitchen ? 2 : 1))
                   .ThenByDescending(r => r.Share).ThenBy(r => r.Name).ToList();

        var tipsOther = groups.Sum(g => g.Other);

        // Cash tips are the total minus the non-cash part that OtherTip works out per sale. The
        // split mode is cast to the contract enum by its value.
        return new TipSettlementDto(from, to, (TipSplitKind)split, business.KitchenTipPercent,
            tipsTotal, tipsTotal - tipsOther, tipsOther, kitchenTotal, rows, rows.Sum(r => r.Paid),
            rows.Sum(r => r.Pending));
    }

    /// <summary>
    /// Paga — PARCIAL O TOTAL — lo pendiente del periodo y lo deja ASENTADO: una salida de caja con
    /// el concepto «Pago de propinas al personal» (cuenta 281505) más una fila en `TipPayout` por mesero.
    /// </summary>
    public async Task<TipSettlementDto> PayAsync(Actor actor, PayTipsRequest r, CancellationToken ct = default)
    {
        actor.Require("waiters.manage");
        // Zero and negative amounts are dropped rather than rejected.
        var payments = r.Payments.Where(p => p.Amount > decimal.Zero).ToList();
        if (payments.Count == 0) throw new AppException(AppErrorKind.Validation, "tips.nothing",
            "Indique cuánto pagar.");
        // Each row's pending amount is checked once per payment, so a repeated waiter could add up
        // past what is owed. The null key, the kitchen, may also appear only once.
        if (payments.GroupBy(p => p.WaiterId).Any(g => g.Count() > 1))
            throw new AppException(AppErrorKind.Validation, "tips.repeated",
                "Cada mesero va una sola vez en el pago.");

        // When several concepts match, the first by SortOrder is used.
        var concept = await data.FirstOrDefaultAsync(data.Query<CashConcept>()
            .Where(c => c.IsActive && c.DeletedUtc == null && c.Flow == Lanverex.Domain.Cash.CashMovementType.Out && c.Account == TipsAccount)
            .OrderBy(c => c.SortOrder), ct)
            ?? throw AppException.Conflict("tips.concept",
            $"Falta el concepto de salida «Pago de propinas al personal» con la cuenta {TipsAccount}. " +
            "Créelo en Configuración › Conceptos de caja.");

        // The open cash session is looked up inside the transaction because every movement below
        // is added to it.
        await tx.RunAsync(async () =>
        {
            var session = await data.FirstOrDefaultAsync(data.Query<CashSession>()
                .Where(s => s.RegisterId == r.RegisterId && s.Status == CashSessionStatus.Open), ct)
                ?? throw AppException.Conflict("cash.session_closed",
                $"La caja no tiene turno abierto. Ábralo para pagar las propinas en efectivo.");

            // Lo pendiente AHORA — no lo que la otra pestaña muestre.
            var settlement = await GetSettlementAsync(actor, r.From, r.To, ct);
            foreach (var p in payments)
            {
                // A null WaiterId matches only the kitchen row, never the no-waiter row that also
                // has a null id.
                var row = settlement.Rows.FirstOrDefault(x => x.WaiterId == p.WaiterId && (p.WaiterId != null || x.Name == Kitchen))
                    ?? throw AppException.NotFound("tips.waiter", "Ese mesero no tiene propinas en el periodo.");
                // Payment may be partial: paying 40,000 of 100,000 pending leaves 60,000 for a
                // later call.
                if (p.Amount > row.Pending)
                    throw AppException.Conflict("tips.over_pending",
                        $"A {row.Name} le quedan {row.Pending:N0} por pagar en el periodo.");

                var reason = $"Propinas {row.Name} {r.From:dd/MM}–{r.To:dd/MM}";
                var mov = await cash.AddMovementAsync(actor, session.Id, new CashMovementRequest(
                    Lanverex.Contracts.CashFlow.Out, p.Amount, reason, null, concept.Id, null, row.Name, null), ct);

                // The payout is stamped with the requested period and the cash movement id; these
                // rows feed PaidTo in later settlements.
                data.Add(new TipPayout(p.WaiterId, row.Name, r.From, r.To, p.Amount, mov.Id,
                    actor.UserId, clock.UtcNow));
                audit.Add(new AuditEntry(clock.UtcNow, TipsPaid, actor.UserId, null, actor.Terminal,
                    $"{reason}: {p.Amount:N0}", null));
            }

            await uow.SaveChangesAsync(ct);
            return 0;
        }, ct);
        // Recomputed after the save so the caller sees the new paid and pending amounts.
        return await GetSettlementAsync(actor, r.From, r.To, ct);
    }

    // ---------------------------------------------------------------- internals

    private sealed record SaleRow(
        Guid Id, Guid? WaiterId, string? WaiterName, Guid? OrderId, decimal Total, decimal Tip);

    /// <summary>
    /// Catálogo completo de meseros, activos o no: una venta o un pago viejo siguen a nombre de
    /// quien fue aunque hoy esté dado de baja.
    /// </summary>
    private async Task<Dictionary<Guid, CatalogEntry>> CatalogAsync(CancellationToken ct) =>
        (await data.ListAsync(data.Query<Waiter>()
            .Select(w => new { w.Id, w.Code, w.Name, w.TipPoints }), ct))
        .ToDictionary(w => w.Id, w => new CatalogEntry(w.Code, w.Name, w.TipPoints));

    /// <summary>Lo de una propina que NO viene en efectivo sobre el total de lo cobrado con ella.</summary>
    private static decimal OtherTip(Sale sale)
    {
        // Example: a tip of 1,000 on a sale paid 30,000 by card and 10,000 in cash gives 1,000 ×
        // 30,000 / 40,000 = 750 non-cash. No tip, or nothing paid, gives zero.
        if (sale.Tip <= 0) return decimal.Zero;
        var paid = sale.Payments.Sum(p => p.Amount);
        if (paid <= 0) return decimal.Zero;
        var sinEfectivo = sale.Payments.Where(p => p.Method != PaymentMethod.Cash).Sum(p => p.Amount);
        return Round(sale.Tip * sinEfectivo / paid);
    }

    private sealed record CatalogEntry(string Code, string Name, decimal TipPoints);

    /// <summary>
    /// Rounds to whole units with midpoints away from zero: 2.5 becomes 3 and −2.5 becomes −3.
    /// </summary>
    private static decimal Round(decimal value) =>
        Math.Round(value, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Reparte `amount` en partes PROPORCIONALES a los `parts` (por puntos), enteras y sin perder
    /// un peso: lo de más va al mayor sobrante, empate por id. Lo que no le toca a nadie
    /// (`totalPoints` cero) no se reparte.
    /// </summary>
    internal static Dictionary<Guid, decimal> Distribute(decimal amount,
        IReadOnlyList<(Guid Id, decimal Points)> parts, decimal totalPoints)
    {
        // Nothing to share, nobody to share with, or no points yields an empty map; callers read
        // missing ids as zero.
        if (amount <= decimal.Zero || parts.Count == 0 || totalPoints <= decimal.Zero)
            return [];
        var raw = parts.Select(p => (p.Id, Share: amount * p.Points / totalPoints)).ToList();
        var result = raw.ToDictionary(e => e.Id, e => Math.Floor(e.Share));
        // Units left over after flooring. Math.Round here uses banker's rounding, so an amount of
        // 100.5 targets 100.
        var rounded = (int)(Math.Round(amount, 0) - result.Values.Sum());
        // Example: 100 over three equal points gives 33 each with 1 left over. All remainders tie
        // at 0.33, so the id that sorts first gets 34. Math.Max keeps a negative count from taking
        // anything.
        foreach (var extra in raw.OrderByDescending(e => e.Share - Math.Floor(e.Share)).ThenBy(e => e.Id).Take(Math.Max(0, rounded)))
            result[extra.Id] += decimal.One;
        return result;
    }

    private static double? Average(IEnumerable<double> values)
    {
        var list = values.ToList();
        // Returns null when there are no values, so the report can tell "no data" from zero;
        // otherwise returns the mean to one decimal.
        return list.Count == 0 ? null : Math.Round(list.Average(), 1);
    }

    private async Task<(DateTime Start, DateTime End)> RangeAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        var b = await reference.BusinessAsync(ct);
        // Runs from local midnight of from to local midnight after to, converted with the business
        // time zone, so a single-day period covers that whole local day.
        return (clock.LocalToUtc(from.ToDateTime(TimeOnly.MinValue), b.TimeZoneId),
            clock.LocalToUtc(to.AddDays(1).ToDateTime(TimeOnly.MinValue), b.TimeZoneId));
    }
}
