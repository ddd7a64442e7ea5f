/*
 * Turns a dining order's items into kitchen tickets: items are optionally filtered, grouped by
 * preparation station, and each group at an active station becomes a packed comanda document added
 * to the data store as a KitchenTicket. The new ticket ids are returned.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Reporting.Documents;
using Lanverex.Domain.Common;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Restaurant;

public sealed partial class RestaurantService
{
    /// <summary>
    /// Fan the lines out to the preparation stations they belong to and emit one ticket
    /// per active station. Lines without an active station produce no ticket. When the
    /// business prints and shows orders on screen, No-Print categories produce no ticket
    /// at all — screen-only.
    /// </summary>
    private async Task<List<Guid>> EmitAsync(
        DiningOrder order,
        IReadOnlyCollection<DiningOrderItem> items,
        KitchenTicketKind kind,
        string? banner,
        CancellationToken ct)
    {
        var all = new List<Guid>();
        // Empty input returns an empty list before the business settings are loaded.
        if (items.Count == 0) return all;

        var business = await reference.BusinessAsync(ct);
        // Only in the Both output mode are products from NoPrint categories removed; other modes
        // keep every item.
        if (business.KitchenOutput == KitchenOutput.Both)
        {
            var screenOnly = await CategoryProductsAsync(items.Select(i => i.ProductId),
                c => c.NoPrint, ct);
            if (screenOnly.Count > 0)
                items = items.Where(i => !screenOnly.Contains(i.ProductId)).ToList();
            // If every item was screen-only, no ticket is created.
            if (items.Count == 0) return all;
        }

        var stationIds = items.Where(i => i.StationId is not null)
            .Select(i => i.StationId!.Value).Distinct().ToList();
        // Inactive or unknown stations are left out of this dictionary, so their items are skipped
        // by the grouping below.
        var stations = (await data.ListAsync<KitchenStation>(
                data.Query<KitchenStation>().Where(s => stationIds.Contains(s.Id) && s.IsActive), ct))
            .ToDictionary(s => s.Id);

        var label = await LabelAsync(order, ct);
        var zone = await ZoneNameAsync(order, ct);
        // The local print time is computed once, so every ticket from this call shows the same
        // time.
        var now = clock.ToLocal(clock.UtcNow, business.TimeZoneId);
        var promised = order.PromisedUtc is { } p ? clock.ToLocal(p, business.TimeZoneId) : (DateTime?)null;
        // Example: items at stations A, A, B (inactive) and none produce one ticket for A with two
        // lines.
        foreach (var byStation in items.Where(i => i.StationId is { } sid && stations.ContainsKey(sid))
                     .GroupBy(i => i.StationId!.Value))
        {
            var station = stations[byStation.Key];
            var comanda = ComandaData(station.Name, label, zone, order, byStation.ToList(), kind, banner, now, promised);
            var content = KitchenOrderDocumentSource.Pack(Comanda(comanda), comanda);
            var ticket = new KitchenTicket(order.Id, station.Id, kind,
                $"{station.Name} · {label}", content, clock.UtcNow);
            data.Add(ticket);
            all.Add(ticket.Id);
        }
        return all;
    }
}
