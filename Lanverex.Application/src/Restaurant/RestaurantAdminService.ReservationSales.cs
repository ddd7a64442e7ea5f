/*
 * Batch-loads the sales tied to a set of reservations, keyed by reservation id. It drops cancelled
 * reservations, maps each remaining one that has an order to that order id, then fetches all
 * matching sales in a single query and splits them back out per reservation.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Restaurant;
using Lanverex.Contracts;

namespace Lanverex.Application.Restaurant;

public sealed partial class RestaurantAdminService
{
    /// <summary>Carga en lote las ventas vinculadas a las reservaciones indicadas (si existen).</summary>
    public async Task<Dictionary<Guid, IReadOnlyList<Lanverex.Contracts.ReservationSaleDto>>> ReservationSalesAsync(
        IReadOnlyList<Reservation> list, CancellationToken ct)
    {
        // Cancelled reservations get no entry. If nothing is left, the result is an empty
        // dictionary.
        var active = list.Where(r => r.Status != ReservationStatus.Cancelled).ToList();
        var result = new Dictionary<Guid, IReadOnlyList<Lanverex.Contracts.ReservationSaleDto>>();
        if (active.Count == 0)
            return result;

        // A seated reservation carries the order it was seated on.
        var reservationToOrderId = active.Where(r => r.OrderId != null).ToDictionary(r => r.Id, r => r.OrderId!.Value);
        if (reservationToOrderId.Count == 0)
            return result;

        // Distinct covers reservations that share one order, so the query filter repeats no id.
        var orderIds = reservationToOrderId.Values.Distinct().ToList();
        var sales = await db.ListAsync(db.Query<Lanverex.Domain.Sales.Sale>()
            .Where(s => s.Kind == Lanverex.Domain.Sales.SaleKind.Sale
                && s.DiningOrderId != null
                && orderIds.Contains(s.DiningOrderId.Value))
            .OrderBy(s => s.IssuedUtc), ct);

        // Reservations without an order get no key. One whose order has no sale gets an empty
        // list. Each list keeps the IssuedUtc order from the query.
        foreach (var (resId, orderId) in reservationToOrderId)
            result[resId] = sales
                .Where(s => s.DiningOrderId == orderId)
                .Select(s => new Lanverex.Contracts.ReservationSaleDto(s.Id, s.Number, s.Total))
                .ToList();

        return result;
    }
}
