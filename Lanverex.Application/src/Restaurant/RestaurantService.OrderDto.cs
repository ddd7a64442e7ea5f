/*
 * Maps a dining order to the DTO the restaurant screens receive, resolving table, station,
 * customer and price-list names with separate queries. ToDtoAsync sorts the items, sums what sales
 * have already paid and adds the suggested tip percentage from the business settings. It includes
 * delivery details for takeaway orders only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Restaurant;

namespace Lanverex.Application.Restaurant;

public sealed partial class RestaurantService
{
    /// <summary>
    /// Collects the names of every table the given orders occupy, in one query.
    /// </summary>
    private async Task<Dictionary<Guid, string>> TableNamesAsync(
        IEnumerable<DiningOrder> orders, CancellationToken ct)
    {
        // Orders with null or empty Tables add nothing; Distinct sends each id once, and an empty
        // set skips the query.
        var ids = orders.Where(o => o.Tables is { Count: > 0 }).SelectMany(o => o.Tables!).Distinct().ToList();
        if (ids.Count == 0) return new Dictionary<Guid, string>();
        var rows = await data.ListAsync(
            data.Query<DiningTable>().Where(t => ids.Contains(t.Id)).Select(t => new { t.Id, t.Name }), ct);
        // Tables not found in the store are missing from the result, so callers must handle absent
        // ids.
        return rows.ToDictionary(t => t.Id, t => t.Name);
    }

    /// <summary>
    /// Each call runs several queries: one for stations, one each for the customer and the price
    /// list when set, plus whatever LabelAsync and BusinessAsync need. Enum values are cast by
    /// number between domain and contract types, so both sides must keep the same numbers.
    /// </summary>
    private async Task<DiningOrderDto> ToDtoAsync(DiningOrder order, CancellationToken ct)
    {
        // Every kitchen station is loaded on each call; an item with no station, or with an
        // unknown one, gets an empty station name.
        Dictionary<Guid, string> stations = (await data.ListAsync(data.Query<KitchenStation>(), ct))
            .ToDictionary(s => s.Id, s => s.Name);
        // Id breaks ties so items opened at the same instant keep a stable order.
        var items = order.Items.OrderBy(i => i.AddedUtc).ThenBy(i => i.Id).Select(i => new OrderItemDto(
            i.Id, i.ProductId, i.ProductName, i.Quantity, i.UnitPrice, i.Total, i.Modifiers ?? "", i.Note ?? "",
            (CourseKind)i.Course, i.StationId is { } sid ? stations.GetValueOrDefault(sid, "") : "", (ItemState)i.Status, i.Round,
            i.AddedUtc, i.SentUtc, i.ReadyUtc, i.IsCourtesy, i.CourtesyReason ?? "", i.VoidReason ?? "",
            i.PaidSaleId is not null, (KitchenStepKind)i.CurrentKitchenStep)).ToList();
        // What the sales already charged of this order.
        decimal paid = order.Items.Where(i => i.PaidSaleId is not null).Sum(i => i.Total);

        // Both names stay null for an order without a customer.
        string? customerName = null, customerDoc = null;
        if (order.CustomerId is { } cid)
        {
            var cust = await data.FirstOrDefaultAsync(
                data.Query<Customer>().Where(c => c.Id == cid).Select(c => new { c.Name, c.DocumentNumber }), ct);
            // A missing customer leaves both fields null.
            customerName = cust?.Name;
            customerDoc = cust?.DocumentNumber;
        }

        string? priceListName = null;
        if (order.PriceListId is { } lid)
        {
            // A price list that is no longer found leaves the name null while PriceListId is still
            // sent.
            priceListName = await data.FirstOrDefaultAsync(
                data.Query<PriceList>().Where(l => l.Id == lid).Select(l => l.Name), ct);
        }

        // Only takeaway orders carry delivery details, and a null delivery status shows as
        // Pending.
        return new DiningOrderDto(
            order.Id, (OrderKind)order.Kind, order.DailyNumber, await LabelAsync(order, ct),
            order.Tables, order.TabName ?? "", order.Guests,
            order.WaiterId, order.WaiterName, (OrderState)order.Status, order.OpenedUtc,
            order.StaggerCourses, order.Notes ?? "", items, order.Total, paid, (await reference.BusinessAsync(ct)).SuggestedTipPercent,
            order.IsTakeaway ? new DeliveryDto(order.Phone ?? "", order.Address ?? "", order.AddressReference,
                order.PromisedUtc, order.Courier, (DeliveryState)(order.DeliveryStatus ?? DeliveryStatus.Pending), order.DispatchedUtc, order.DeliveredUtc) : null,
            order.CustomerId, customerName, customerDoc, order.PriceListId, priceListName);
    }
}
