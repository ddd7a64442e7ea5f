using Lanverex.Application.Abstractions;
using Lanverex.Application.Reporting.Documents;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Restaurant;

namespace Lanverex.Application.Restaurant;

/// <summary>
/// Order taking, the kitchen and the menu (spec 10): tickets for the kitchen, the KDS and the
/// quick-service board.
/// </summary>
public sealed partial class RestaurantService
{
    /// <summary>Assembles the comanda model shared by the PDF and the thermal print.</summary>
    private static KitchenTicketData ComandaData(
        string station, string label, string zone, DiningOrder order,
        IReadOnlyList<DiningOrderItem> items, KitchenTicketKind kind, string? banner,
        DateTime localTime, DateTime? promisedLocal)
    {
        bool isVoid = kind == KitchenTicketKind.Void;
        var lines = new List<KitchenTicketLine>();
        // Courses print in enum order and, within a course, plates in the order they were added.
        // `first` is true only on a course's earliest plate, so each course gets one header.
        foreach (var g in items.GroupBy(i => i.Course).OrderBy(g => g.Key))
        {
            bool first = true;
            foreach (var i in g.OrderBy(i => i.AddedUtc))
            {
                lines.Add(new KitchenTicketLine(i.Quantity, i.ProductName, i.Modifiers, i.Note,
                    g.Key == Course.None ? null : CourseName(g.Key), first, isVoid ? i.VoidReason : null));
                first = false;
            }
        }
        return new KitchenTicketData(
            station, label, zone, order.WaiterName, order.DailyNumber, order.Guests,
            localTime, isVoid, banner,
            order.IsTakeaway, promisedLocal,
            // The round number marks add-on tickets once an order has more than one round.
            kind == KitchenTicketKind.Order && order.Rounds > 1 ? order.Rounds : null,
            kind == KitchenTicketKind.Order ? order.Notes : null,
            lines);
    }

    /// <summary>The kitchen ticket as a print document: huge, high-contrast, one job per lane.</summary>
    private static Lanverex.Contracts.PrintDocumentDto Comanda(KitchenTicketData d)
    {
        var lines = new List<Lanverex.Contracts.PrintLine>
        {
            new(Lanverex.Contracts.PrintLineKind.Text, d.Station, Lanverex.Contracts.PrintAlign.Center, true, true),
        };
        if (d.Void) lines.Add(new(Lanverex.Contracts.PrintLineKind.Text, "*** ANULACIÓN - NO PREPARAR ***", Lanverex.Contracts.PrintAlign.Center, true, true));
        if (d.Banner is not null) lines.Add(new(Lanverex.Contracts.PrintLineKind.Text, "*** " + d.Banner + " ***", Lanverex.Contracts.PrintAlign.Center, Bold: true));
        lines.Add(new(Lanverex.Contracts.PrintLineKind.Text, d.Table, Lanverex.Contracts.PrintAlign.Center, true, true));
        // Walk-in cue: pack and hand off as it leaves the kitchen (with the promised time, if any).
        if (d.Takeaway) lines.Add(new(Lanverex.Contracts.PrintLineKind.Text,
            d.PromisedLocal is { } p ? $"EMPACAR · LISTO A LAS {p:HH:mm}" : "EMPACAR", Lanverex.Contracts.PrintAlign.Center, Bold: true));
        lines.Add(new(Lanverex.Contracts.PrintLineKind.Text,
            $"Cuenta {d.OrderNumber} · {d.Guests} pers.", Right: d.TimeLocal.ToString("HH:mm")));
        lines.Add(new(Lanverex.Contracts.PrintLineKind.Text,
            "Mesero: " + d.Waiter, Right: d.Round is int n ? $"Ronda {n}" : null));
        lines.Add(new(Lanverex.Contracts.PrintLineKind.Rule));
        foreach (var l in d.Lines)
        {
            // A course header is printed only when the course has a name, which rules out
            // Course.None.
            if (l.CourseStart && l.Course is { } course)
                lines.Add(new(Lanverex.Contracts.PrintLineKind.Text, "-- " + course + " --", Lanverex.Contracts.PrintAlign.Center, Bold: true));
            lines.Add(new(Lanverex.Contracts.PrintLineKind.Text, Qty(l.Quantity) + " x " + l.Product, Lanverex.Contracts.PrintAlign.Left, true, true));
            if (l.Modifiers is not null)
                lines.Add(new(Lanverex.Contracts.PrintLineKind.Text, "   " + l.Modifiers));
            if (l.Note is not null)
                lines.Add(new(Lanverex.Contracts.PrintLineKind.Text, "   NOTA: " + l.Note, Bold: true));
            if (l.VoidReason is not null)
                lines.Add(new(Lanverex.Contracts.PrintLineKind.Text, "   Motivo: " + l.VoidReason));
        }
        if (d.Notes is not null)
        {
            lines.Add(new(Lanverex.Contracts.PrintLineKind.Rule));
            lines.Add(new(Lanverex.Contracts.PrintLineKind.Text, d.Notes));
        }
        lines.Add(new(Lanverex.Contracts.PrintLineKind.Feed));
        lines.Add(new(Lanverex.Contracts.PrintLineKind.Cut));
        return new Lanverex.Contracts.PrintDocumentDto(d.Station + " " + d.Table, lines);
    }

    /// <summary>
    /// Any course outside these three maps to an empty name.
    /// </summary>
    internal static string CourseName(Course c) => c switch { Course.Starter => "ENTRADAS", Course.Main => "FUERTES", Course.Dessert => "POSTRES", _ => "" };

    /// <summary>Prints the given tickets, if any, then publishes the order and kitchen
    /// invalidations.</summary>
    private async Task AfterKitchenChangeAsync(IReadOnlyCollection<Guid> ticketIds, CancellationToken ct)
    {
        // The order and kitchen refreshes are always published, even when there is nothing to
        // print.
        if (ticketIds.Count > 0)
            await PrintKitchenTicketsAsync(ticketIds, ct);
        await events.PublishAsync(RestaurantChange.Floor, ct);
        await events.PublishAsync(RestaurantChange.Kitchen, ct);
    }

    /// <summary>Fires every ticket not yet printed (oldest first) — the heartbeat that self-heals
    /// a hiccup. Only tickets from the last six hours with fewer than 20 attempts are retried.</summary>
    /// <returns>How many tickets were sent to print.</returns>
    public async Task<int> PrintPendingAsync(CancellationToken ct = default)
    {
        // Only tickets from the last six hours with fewer than 20 attempts are retried. Older
        // tickets, or a printer that keeps failing, drop out of the heartbeat instead of being
        // retried forever.
        var since = clock.UtcNow.AddHours(-6);
        var pending = await data.ListAsync(data.Query<KitchenTicket>()
            .Where(t => t.PrintedUtc == null && t.CreatedUtc >= since && t.Attempts < 20)
            .OrderBy(t => t.CreatedUtc).Select(t => t.Id), ct);
        // Nothing pending means no print call, and the heartbeat reports 0.
        if (pending.Count == 0) return 0;
        await PrintKitchenTicketsAsync(pending, ct);
        return pending.Count;
    }

    /// <summary>Best-effort send: captures the reason instead of letting one dead printer
    /// break the whole heartbeat and the rest of the sale (spec 10).</summary>
    private async Task<string?> SafePrintAsync(string target, Lanverex.Contracts.PrintDocumentDto doc, int width, CancellationToken ct)
    {
        // Any exception becomes a reason string, so one failing printer never stops the caller.
        // OperationCanceledException must stay above the general catch, or it could never be
        // reached.
        try { return await printer.PrintAsync(target, doc, width, ct); }
        // A printer that overruns the driver timeout: record it, retry on the next pass.
        catch (OperationCanceledException) { return "La impresora no respondió a tiempo."; }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Reprints a ticket on demand as a new reprint copy. An original that is still
    /// pending is marked replaced, so it doesn't go out twice.</summary>
    public async Task ReprintAsync(Actor actor, Guid ticketId, CancellationToken ct = default)
    {
        // The kitchen reprints with kitchen.view; the operator too, with any tables right.
        if (!actor.Has("kitchen.view")) actor.Require("tables.operate");
        var ticket = await data.FirstOrDefaultAsync(
            data.Query<KitchenTicket>().Where(t => t.Id == ticketId), ct)
            ?? throw AppException.NotFound("ticket.not_found", "La comanda no existe.");
        // The copy reuses the original's title and content but has a new creation time, so it
        // starts its own six-hour retry window.
        var copy = new KitchenTicket(ticket.OrderId, ticket.StationId, KitchenTicketKind.Reprint,
            ticket.Title, ticket.Content, clock.UtcNow);
        data.Add(copy);
        // The original would otherwise still be picked up by the pending sweep and print alongside
        // the copy. Marking it printed with this reason leaves a trace of why.
        if (ticket.IsPending) ticket.MarkPrinted("reemplazada por reimpresión", clock.UtcNow);
        // Both the copy and the original's change are saved before printing. If the print fails,
        // the copy is already stored and unprinted, so the heartbeat can pick it up.
        await uow.SaveChangesAsync(ct);
        await AfterKitchenChangeAsync(new[] { copy.Id }, ct);
    }

    private async Task<List<DiningOrder>> KitchenOrdersAsync(CancellationToken ct)
    {
        // Closed orders are considered only for 12 hours after closing. Plates left in preparation
        // beyond that drop off the board.
        var since = clock.UtcNow.AddHours(-12);
        var closed = await data.ListAsync(data.Query<DiningOrder>()
            .Where(o => o.Status == DiningOrderStatus.Closed && o.ClosedUtc >= since), ct);
        // A closed order stays on the board while it still has plates in preparation or
        // waiting to be picked up.
        var paid = closed
            .Where(o => o.Items.Any(i => i.Status == OrderItemStatus.Sent || i.IsWaitingPickup));
        // Open orders and closed orders that still have pending plates share one board, oldest
        // opened first.
        return (await OpenOrdersAsync(ct))
            .Concat(paid)
            .OrderBy(o => o.OpenedUtc)
            .ToList();
    }

    // --- Kitchen line readiness (spec 10) --------------------------------

    public async Task BumpKitchenItemsAsync(Actor actor, KitchenItemsRequest request, CancellationToken ct = default)
    {
        // Kitchen staff act with kitchen.view; anyone else needs tables.operate.
        if (!actor.Has("kitchen.view")) actor.Require("tables.operate");
        bool anyReady = false;
        // The requested plates may belong to several orders, and all of them are updated in one
        // save.
        foreach (var order in await OrdersWithItemsAsync(request.ItemIds, ct))
            foreach (var item in order.Items.Where(i => request.ItemIds.Contains(i.Id)))
            {
                bool wasReady = item.Status == OrderItemStatus.Ready;
                item.SetReady(request.Value, clock.UtcNow);
                // This flags only plates that move into Ready during this call. Plates already
                // ready, or an un-ready request, do not trigger a takeaway-ready notice.
                anyReady |= !wasReady && item.Status == OrderItemStatus.Ready;
            }
        await uow.SaveChangesAsync(ct);
        await events.PublishAsync(RestaurantChange.Floor, ct);
        await events.PublishAsync(RestaurantChange.Kitchen, ct);
        if (anyReady)
            await events.PublishAsync(RestaurantChange.ItemReady, ct);
    }

    public async Task ServeKitchenItemsAsync(Actor actor, KitchenItemsRequest request, CancellationToken ct = default)
    {
        if (!actor.Has("kitchen.view")) actor.Require("tables.operate");
        foreach (var order in await OrdersWithItemsAsync(request.ItemIds, ct))
            foreach (var item in order.Items.Where(i => request.ItemIds.Contains(i.Id)))
                item.SetServed(request.Value, clock.UtcNow);
        await uow.SaveChangesAsync(ct);
        await events.PublishAsync(RestaurantChange.Floor, ct);
        await events.PublishAsync(RestaurantChange.Kitchen, ct);
    }

    public async Task MarchFromKitchenAsync(Actor actor, Guid orderId, CancellationToken ct = default)
    {
        if (!actor.Has("kitchen.view")) actor.Require("tables.operate");
        await MarchCoreAsync(orderId, ct);
    }

    /// <summary>The orders holding any of the given plates — throws when there are none.</summary>
    private async Task<IReadOnlyList<DiningOrder>> OrdersWithItemsAsync(IReadOnlyList<Guid> itemIds, CancellationToken ct)
    {
        // An empty list returns no orders without querying. The not-found error is raised only
        // when ids were given and none matched.
        if (itemIds.Count == 0) return Array.Empty<DiningOrder>();
        var orders = await data.ListAsync(data.Query<DiningOrder>()
            .Where(o => o.Items.Any(i => itemIds.Contains(i.Id))), ct);
        if (orders.Count == 0)
            throw AppException.NotFound("order.item_not_found", "El plato ya no está en ninguna cuenta.");
        return orders;
    }

    // --- Order lines: changing the kitchen's work -------------------------------

    /// <summary>Marks one plate ready (or takes the check off).</summary>
    public Task SetItemReadyAsync(Actor actor, Guid itemId, bool ready, CancellationToken ct = default)
        => SetKitchenStepAsync(itemId,
            ready ? KitchenStepKind.Ready : KitchenStepKind.Received, actor, ct);

    // --- Menu (spec 10) ---------------------------------------------------

    /// <summary>Marks a dish sold out right now (e.g. "ya no hay patacón" — spec 10). Cashiers and
    /// kitchen staff may do it; it resets only by toggling it back over.</summary>
    public async Task SetSoldOutAsync(Actor actor, Guid productId, bool soldOut, CancellationToken ct = default)
    {
        if (!actor.Has("kitchen.view")) actor.Require("tables.operate");
        var product = await data.FirstOrDefaultAsync(data.Query<Product>().Where(p => p.Id == productId), ct)
            ?? throw AppException.NotFound("product.not_found", "El producto no existe.");
        var info = await data.FirstOrDefaultAsync(data.Query<ProductKitchenInfo>()
            .Where(k => k.ProductId == productId), ct);
        // The kitchen info row is created on the first toggle, so a product without one counts as
        // never marked.
        if (info is null) { info = new ProductKitchenInfo(productId); data.Add(info); }
        info.SetSoldOut(soldOut);
        // The audit entry is added before the save, so it is stored in the same save as the
        // sold-out flag.
        audit.Add(new AuditEntry(clock.UtcNow, RestaurantAudit.SoldOut, actor.UserId, null, actor.Terminal,
            product.Name + ": " + (soldOut ? "agotado" : "disponible de nuevo")));
        await uow.SaveChangesAsync(ct);
        await events.PublishAsync(RestaurantChange.Menu, ct);
    }

    /// <summary>The dining room's menu: the active products on sale with their price, their
    /// kitchen settings (the category's station when the product has none) and modifier groups,
    /// the categories that hold them, and the active modifier groups.</summary>
    public async Task<MenuDto> GetMenuAsync(Actor actor, CancellationToken ct = default)
    {
        RequireModule();
        if (!actor.Has("kitchen.view")) actor.Require("tables.operate");
        var products = await data.ListAsync(data.Query<Product>()
            .Where(p => p.IsActive && !p.IsIngredient && p.Kind != ProductKind.Service).OrderBy(p => p.Name), ct);
        var kitchen = (await data.ListAsync(data.Query<ProductKitchenInfo>(), ct)).ToDictionary(k => k.ProductId);
        var byCategory = (await data.ListAsync(data.Query<CategoryKitchenInfo>().Where(c => c.StationId != null), ct))
            .ToDictionary(c => c.CategoryId, c => c.StationId);
        var categoryIds = products.Where(p => p.CategoryId != null).Select(p => p.CategoryId!.Value).Distinct().ToList();
        var categories = await data.ListAsync(data.Query<Category>().Where(c => c.IsActive && categoryIds.Contains(c.Id))
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name), ct);
        var groups = await data.ListAsync(data.Query<ModifierGroup>().Where(g => g.IsActive).OrderBy(g => g.SortOrder), ct);
        var conversion = await reference.PriceConversionAsync(null, ct);

        var items = new List<MenuProductDto>();
        foreach (var p in products)
        {
            kitchen.TryGetValue(p.Id, out var k);
            items.Add(new MenuProductDto(p.Id, p.Code, p.Name, p.CategoryId,
                conversion.ToLegal(await catalog.PriceForAsync(p, null, null, ct)), p.Price, k?.SoldOut ?? false,
                (CourseKind)(k?.Course ?? Course.None),
                k?.StationId ?? (p.CategoryId is { } c ? byCategory.GetValueOrDefault(c) : null),
                k?.ModifierGroups ?? [], p.AllowsFraction, p.IsQuickAccess,
                HasVariants: p.Kind == ProductKind.VariantTemplate, ParentId: p.ParentId,
                SoldByWeight: p.SaleMode == SaleMode.Weight));
        }

        return new MenuDto(categories.Select(c => new MenuCategoryDto(c.Id, c.Name)).ToList(), items,
            groups.Select(ToDto).ToList(), null);
    }

    internal static ModifierGroupDto ToDto(Domain.Restaurant.ModifierGroup g)
        => new(g.Id, g.Name, g.Required, g.MinSelect, g.MaxSelect, g.SortOrder, g.IsActive,
            g.Options.OrderBy(o => o.SortOrder).Select(o => new ModifierOptionDto(
                o.Id, o.Name, o.Price, o.IsActive, o.ProductId, o.Quantity)).ToList(), (ModifierKindDto)g.Kind, g.AllowsHalves, (HalfPricingKind)g.HalfPricing);
}
