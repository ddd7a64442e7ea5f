/*
 * Builds the kitchen board for one station or, in expo mode, for every station. It loads open
 * kitchen orders, station names and prep minutes. When kitchen output is the screen, it also loads
 * the products whose category hides them from the kitchen. It then groups each order's visible
 * items by round into cards, keeping a round only while it is active or holds recent voids. Cards
 * are sorted by send time, and unprinted kitchen tickets from the last six hours are added as
 * print issues. KitchenLine and PrintIssue turn the entities into DTOs, looking up station names
 * in the same dictionary.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Reporting;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Restaurant;
using System.Linq.Expressions;

namespace Lanverex.Application.Restaurant;

public sealed partial class RestaurantService
{
    // ---------------------------------------------------------------------
    // Cocina
    // ---------------------------------------------------------------------

    /// <summary>
    /// Tablero de cocina: una tarjeta por ronda enviada de cada pedido abierto, más los tickets de
    /// cocina que no se pudieron imprimir en las últimas horas. En modo pase se ven todas las estaciones.
    /// </summary>
    public async Task<KitchenBoardDto> KitchenBoardAsync(
        Actor actor, Guid? stationId, bool expo, CancellationToken ct)
    {
        RequireModule();
        // A user without kitchen.view may still open the board if allowed to operate tables;
        // Require runs only in that case.
        if (!actor.Has("kitchen.view"))
            actor.Require("tables.operate");

        // El pase ve todas las estaciones.
        if (expo)
            stationId = null;

        var orders = await KitchenOrdersAsync(ct);
        var stations = (await data.ListAsync(data.Query<KitchenStation>(), ct))
            .ToDictionary(s => s.Id, s => s.Name);
        // Product ids cover every item of every order, including held and voided ones, so the prep
        // and hidden lookups serve all the filters below.
        var productIds = orders.SelectMany(o => o.Items).Select(i => i.ProductId).Distinct().ToList();
        // Products with no prep minutes are left out of the dictionary, so their lines carry a
        // null prep time.
        var prep = (await data.ListAsync(data.Query<ProductKitchenInfo>()
                .Where(k => productIds.Contains(k.ProductId) && k.PrepMinutes != null), ct))
            .ToDictionary(k => k.ProductId, k => k.PrepMinutes!.Value);

        var business = await reference.BusinessAsync(ct);
        // Category hiding applies only when kitchen output is Screen; otherwise the empty set
        // keeps every item.
        var hidden = business.KitchenOutput == KitchenOutput.Screen
            ? await CategoryProductsAsync(productIds, c => c.HiddenFromKitchen, ct)
            : new HashSet<Guid>();

        // Lo anulado en los últimos minutos sigue a la vista para que cocina se entere.
        var voidedSince = clock.UtcNow.AddMinutes(-5);
        var tableNames = await TableNamesAsync(orders, ct);

        var cards = new List<KitchenCardDto>();
        foreach (var order in orders)
        {
            var label = Label(order, tableNames);
            // These lines decide which rounds exist and which round is last, limited to this
            // station unless stationId is null.
            var lines = order.Items
                .Where(i => !hidden.Contains(i.ProductId))
                .Where(i => stationId == null || i.StationId == stationId)
                .ToList();
            // Held items ignore the station filter, so the held count and next course describe the
            // whole order.
            var held = order.Items
                .Where(i => i.Status == OrderItemStatus.Held && !hidden.Contains(i.ProductId))
                .ToList();
            // The next course is the lowest course among held items, e.g. held courses 2 and 3
            // give 2; it is null when nothing is held.
            CourseKind? nextCourse = held.Count != 0 ? (CourseKind)held.Min(i => i.Course) : null;
            // With no lines, lastRound is 0 and the loop below has no groups.
            var lastRound = lines.Count == 0 ? 0 : lines.Max(i => i.Round);

            foreach (var round in lines.GroupBy(i => i.Round).OrderBy(g => g.Key))
            {
                // In expo, items waiting pickup keep a round on the board even after nothing in it
                // is still sent.
                var active = expo
                    ? round.Any(i => i.Status == OrderItemStatus.Sent || i.IsWaitingPickup)
                    : round.Any(i => i.Status == OrderItemStatus.Sent);
                var voided = round
                    .Where(i => i.Status == OrderItemStatus.Voided && i.VoidedUtc >= voidedSince)
                    .ToList();
                // Outside expo, an inactive round still shows while it has items voided in the
                // last five minutes; in expo, only active rounds show.
                if (!active && (expo || voided.Count == 0))
                    continue;

                // Outside expo, waiting-pickup items are dropped. Sorting by course, then added
                // time, then id gives a stable order.
                var kitchenLines = round
                    .Where(i => i.Status == OrderItemStatus.Sent || i.Status == OrderItemStatus.Ready || voided.Contains(i))
                    .Where(i => expo || !i.IsWaitingPickup)
                    .OrderBy(i => i.Course)
                    .ThenBy(i => i.AddedUtc)
                    .ThenBy(i => i.Id)
                    .Select(i => KitchenLine(i, stations, prep))
                    .ToList();
                // The filters above can leave a round empty, and then no card is made.
                if (kitchenLines.Count == 0)
                    continue;

                // The card time is the earliest send time in the round, falling back to added
                // time. Next course and held count go only on the last round's card, so each order
                // reports them once.
                cards.Add(new KitchenCardDto(
                    order.Id,
                    label,
                    order.WaiterName,
                    round.Key,
                    round.Min(i => i.SentUtc ?? i.AddedUtc),
                    kitchenLines,
                    (OrderKind)order.Kind,
                    order.Guests,
                    order.PromisedUtc,
                    order.Notes,
                    round.Key == lastRound ? nextCourse : null,
                    round.Key == lastRound ? held.Count : 0));
            }
        }

        // Tickets que la impresora rechazó y siguen sin salir.
        var since = clock.UtcNow.AddHours(-6);
        // Only tickets never printed but tried at least once count as issues, filtered by station
        // unless all stations are shown.
        var issues = await data.ListAsync(data.Query<KitchenTicket>()
            .Where(t => t.PrintedUtc == null && t.Attempts > 0 && t.CreatedUtc >= since)
            .Where(t => stationId == null || t.StationId == stationId)
            .OrderBy(t => t.CreatedUtc), ct);

        // The current time travels with the warn and late thresholds from the business settings.
        return new KitchenBoardDto(
            cards.OrderBy(c => c.SentUtc).ToList(),
            issues.Select(t => PrintIssue(t, stations)).ToList(),
            clock.UtcNow,
            business.KitchenWarnMinutes,
            business.KitchenLateMinutes,
            (KitchenOutputKind)business.KitchenOutput);
    }

    /// <summary>A plate as the kitchen board shows it, with its station and prep minutes.</summary>
    private static KitchenLineDto KitchenLine(DiningOrderItem i, IReadOnlyDictionary<Guid, string> stations,
        IReadOnlyDictionary<Guid, int> prep) =>
        new(i.Id, i.ProductName, i.Quantity, i.Modifiers, i.Note, (CourseKind)i.Course, i.StationId,
            i.StationId is { } sid ? stations.GetValueOrDefault(sid) : null, (ItemState)i.Status,
            (KitchenStepKind)i.CurrentKitchenStep, prep.TryGetValue(i.ProductId, out var minutes) ? minutes : null,
            i.Status == OrderItemStatus.Voided);

    /// <summary>A ticket the printer refused, with its station and last error.</summary>
    private static KitchenPrintIssueDto PrintIssue(KitchenTicket t, IReadOnlyDictionary<Guid, string> stations) =>
        new(t.Id, t.Title, t.StationId is { } sid ? stations.GetValueOrDefault(sid, "") : "", t.Attempts,
            t.LastError ?? "", t.CreatedUtc);
}
