/*
 * Builds a floor snapshot after the RequireModule check and the tables.operate permission check.
 * It loads active zones, active tables, open orders and pending reservations starting up to twelve
 * hours ahead. Each table then becomes a tile whose status and order figures come from the open
 * order on it. Order summaries, reservations, deliveries and the query time are returned together.
 */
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
        var now = clock.UtcNow;
        // The window starts ReservedAfter before now, so reservations whose start has just passed
        // still appear; sorting by start makes the per-table FirstOrDefault below pick the
        // earliest one.
        var reservations = await data.ListAsync(
            data.Query<Reservation>()
                .Where(r => r.Status == ReservationStatus.Pending
                    && r.StartUtc >= now - ReservedAfter && r.StartUtc <= now.AddHours(12))
                .OrderBy(r => r.StartUtc),
            ct);

        // TryAdd keeps the first open order for a table if two orders list it, and an order
        // spanning several tables is indexed under each of them.
        var byTable = new Dictionary<Guid, DiningOrder>();
        foreach (var order in orders)
        {
            foreach (var tableId in order.Tables)
                byTable.TryAdd(tableId, order);
        }
        var names = tables.ToDictionary(t => t.Id, t => t.Name);

        var tileTables = tables.Select(table =>
        {
            byTable.TryGetValue(table.Id, out var order);
            // The table's next pending reservation, if any.
            var reservation = reservations.FirstOrDefault(r => r.TableId == table.Id);
            // An open order gives BillRequested or Occupied; without one, NeedsCleaning (Dirty)
            // outranks a reservation. The joined label lists the order's other tables, so an order
            // on T1, T2 and T3 shows "T2+T3" on T1, with "?" for ids that are not among the active
            // tables.
            return new FloorTableDto(
                table.Id,
                table.ZoneId,
                table.Name,
                table.Seats,
                (TableShapeKind)table.Shape,
                table.X,
                table.Y,
                table.Width,
                table.Height,
                order switch
                {
                    null => table.NeedsCleaning ? TableStatus.Dirty
                        : reservation is not null ? TableStatus.Reserved : TableStatus.Free,
                    { Status: DiningOrderStatus.BillRequested } => TableStatus.BillRequested,
                    _ => TableStatus.Occupied,
                },
                order?.Id,
                order?.DailyNumber,
                order?.Guests,
                order?.WaiterName,
                order?.OpenedUtc,
                order?.Total ?? 0m,
                order?.Items.Count(i => i.IsWaitingPickup) ?? 0,
                order?.Items.Count(i => i.Status == OrderItemStatus.Held) ?? 0,
                order is { Tables.Count: > 1 }
                    ? string.Join("+", order.Tables.Where(t => t != table.Id).Select(t => names.GetValueOrDefault(t, "?")))
                    : null,
                reservation?.Name,
                reservation?.StartUtc,
                order?.WaiterId,
                table.WaiterId);
        }).ToList();

        // Orders with no items are left out of the summaries; deliveries are always listed.
        var activeOrders = orders
            .Where(o => o.Kind == DiningOrderKind.Delivery || o.Items.Count > 0)
            .Select(o => Summary(o, names))
            .ToList();

        // now is returned so the client sees the same instant the reservation window was computed
        // from.
        return new FloorDto(
            zones.Select(ToDto).ToList(),
            tileTables,
            activeOrders,
            reservations.Select(r => ToDto(r, names)).ToList(),
            now,
            Deliveries: await DeliveriesAsync(ct));
    }
}
