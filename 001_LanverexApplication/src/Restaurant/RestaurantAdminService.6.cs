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
    public async Task<Dictionary<Guid, IReadOnlyList<Lanverex.Contracts.ReservationSaleDto>>> GetSaleLinksForReservationsAsync(
        IReadOnlyList<Reservation> list, CancellationToken ct)
    {
        var active = list.Where(r => r.Status != ReservationStatus.Cancelled).ToList();
        var result = new Dictionary<Guid, IReadOnlyList<Lanverex.Contracts.ReservationSaleDto>>();
        if (active.Count == 0)
            return result;

        var tableReservations = active.Where(r => r.TableId != null && r.SeatedUtc != null).ToList();
        // Each seated table reservation starts mapped to its TableId value, and a matching order
        // found below replaces it.
        var reservationToOrderId = tableReservations.ToDictionary(r => r.Id, r => r.TableId!.Value);

        // Ventas ligadas por cuenta de mesa (DiningOrderId)
        var eligibleReservations = active.Where(r => r.TableId != null && r.SeatedUtc != null).ToList();
        if (eligibleReservations.Count > 0)
        {
            // One window covers every seating, from an hour before the earliest to half an hour
            // after the latest: seatings at 19:00 and 21:00 query orders opened 18:00 to 21:30.
            var from = eligibleReservations.Min(r => r.SeatedUtc!.Value) - TimeSpan.FromHours(1);
            var to = eligibleReservations.Max(r => r.SeatedUtc!.Value) + TimeSpan.FromMinutes(30);
            var orders = await db.ListAsync(db.Query<DiningOrder>()
                .Where(o => o.Kind == DiningOrderKind.Table && o.OpenedUtc >= from && o.OpenedUtc <= to), ct);
            foreach (var res in eligibleReservations)
            {
                var table = res.TableId!.Value.ToString();
                // Takes the earliest order for the table in the whole window, not the one closest
                // to this reservation's seating, so two reservations at one table can get the same
                // order.
                var order = orders
                    .Where(o => o.TableReference == table)
                    .OrderBy(o => o.OpenedUtc)
                    .FirstOrDefault();
                if (order is not null)
                    reservationToOrderId[res.Id] = order.Id;
            }
        }

        if (reservationToOrderId.Count == 0)
            return result;

        // Distinct because reservations can share an order.
        var orderIds = reservationToOrderId.Values.Distinct().ToList();
        var sales = await db.ListAsync(db.Query<Lanverex.Domain.Sales.Sale>()
            .Where(s => s.Kind == Lanverex.Domain.Sales.SaleKind.Sale
                && s.DiningOrderId != null
                && orderIds.Contains(s.DiningOrderId.Value))
            .OrderBy(s => s.IssuedUtc), ct);

        var saleIds = sales.Select(s => s.Id).ToList();
        var electronic = await db.ListAsync(db.Query<ElectronicDocument>()
            .Where(d => saleIds.Contains(d.SaleId)), ct);
        // A sale with several electronic documents keeps the first one's number. A sale with none
        // gets null from GetValueOrDefault.
        var electronicBySale = electronic
            .GroupBy(d => d.SaleId)
            .ToDictionary(g => g.Key, g => g.First().Number);

        // Every mapped reservation gets an entry, even an empty list. Cancelled reservations get
        // none.
        foreach (var (resId, orderId) in reservationToOrderId)
            result[resId] = sales
                .Where(s => s.DiningOrderId == orderId)
                .Select(s => new Lanverex.Contracts.ReservationSaleDto(
                    s.Id, s.Fiscal.FullDocumentNumber, s.Status, s.Fiscal.GrandTotal, s.Fiscal.Currency,
                    electronicBySale.GetValueOrDefault(s.Id)))
                .ToList();

        return result;
    }
}
