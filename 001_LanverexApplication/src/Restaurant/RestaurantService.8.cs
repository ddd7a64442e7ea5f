using Microsoft.Extensions.Logging;
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Restaurant;
using Lanverex.Contracts;
using Lanverex.Domain.Common;
using System.Linq.Expressions;

namespace Lanverex.Application.Restaurant;

public sealed partial class RestaurantService
{
    public async Task<FloorDto> GetFloorAsync(Actor actor, CancellationToken ct)
    {
        RequireModule();
        actor.Require("tables.operate");
        var zones = await data.ListAsync(
            data.Query<DiningZone>().Where(z => z.IsActive).OrderBy(z => z.SortOrder).ThenBy(z => z.Name), ct);
        var tables = await data.ListAsync(
            data.Query<DiningTable>().Where(t => t.IsActive).OrderBy(t => t.Name), ct);
        var orders = await OpenOrdersAsync(ct);
        // Read once so the reservation window and the returned time agree.
        var now = clock.UtcNow;
        // Only pending reservations from ReservedAfter before now up to 12 hours ahead; the list
        // is sorted by start.
        var reservations = await data.ListAsync(
            data.Query<Reservation>()
                .Where(r => r.Status == ReservationStatus.Pending
                    && r.StartUtc >= now - ReservedAfter && r.StartUtc <= now.AddHours(12))
                .OrderBy(r => r.StartUtc),
            ct);

        var byTable = new Dictionary<Guid, DiningOrder>();
        foreach (var order in orders)
        {
            // A table linked to several open orders keeps the first one in the order
            // OpenOrdersAsync returns; later orders for that table are ignored.
            foreach (var tableId in order.Tables)
                byTable.TryAdd(tableId, order);
        }
        var names = tables.ToDictionary(t => t.Id, t => t.Name);

        var tileTables = tables.Select(table =>
        {
            byTable.TryGetValue(table.Id, out var order);
            return new FloorTableDto(
                table.Id,
                table.ZoneId,
                table.Name,
                table.X,
                table.Y,
                table.Width,
                table.Height,
                table.Shape,
                Status: order switch
                {
                    null => table.IsDisabled ? TableStatus.Disabled : TableStatus.Free,
                    { Resting: not null } => TableStatus.Resting,
                    _ when order.Items.Count == 0 => TableStatus.Opened,
                    _ => TableStatus.Busy,
                },
                order is null ? 0m : Total(order),
                order?.CreatedAtUtc,
                order is null ? null : names.GetValueOrDefault(order.RootTableId),
                order is null ? 0 : Guests(order),
                table.DefaultCapacity,
                Reserved: reservations.Exists(r =>
                    r.TableId == table.Id || r.Tables.Contains(table.Id)),
                order is null ? null : ToDto(order)).GetMainInformation();
        }).ToList();

        // Dine-in orders with no items are left out of the summaries; deliveries are always
        // listed.
        var activeOrders = orders
            .Where(o => o.Kind == DiningOrderKind.Delivery
                || (o.Kind == DiningOrderKind.Dining && o.Items.Count > 0))
            .Select(o =>
            {
                // Falls back to the ticket when the order has no tables or its first table is
                // inactive and so missing from names.
                var owner = o.Tables.Count == 0 || !names.TryGetValue(o.Tables[0], out var name)
                    ? o.Ticket
                    : name;
                return new OrderSummaryDto(
                    o.Id,
                    o.RootTableId,
                    owner,
                    Guests(o),
                    o.CreatedAtUtc,
                    Total(o),
                    CountPayments(o),
                    CountShares(o),
                    ItemCount(o),
                    o.Resting,
                    Kind: o.Kind == DiningOrderKind.Delivery ? "Delivery" : "Dining",
                    Ticket: o.Ticket,
                    Customer: o.Customer,
                    WipOrText: o.WipOrText).GetMainInformation();
            })
            .ToList();

        return new FloorDto(
            zones.Select(ToDto).ToList(),
            tileTables,
            activeOrders,
            reservations.Select(r => new ReservationDto(
                r.Id, r.Guest, r.StartUtc, r.EndUtc, r.Status, r.Seated, r.Guests,
                r.Tables.Select(names.GetValueOrDefault).Where(n => n is not null).ToList()!)).ToList(),
            now,
            Deliveries: await DeliveriesAsync(ct));
    }
}
