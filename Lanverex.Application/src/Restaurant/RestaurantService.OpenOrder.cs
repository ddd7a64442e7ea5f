using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Restaurant;

namespace Lanverex.Application.Restaurant;

/// <summary>
/// Servicio del restaurante: el plano de mesas, abrir cuentas y las reservaciones.
/// </summary>
public sealed partial class RestaurantService
{
    /// <summary>Abrir una cuenta, en una mesa o sin mesa (para llevar, a domicilio, en línea o mostrador):
    /// el pedido nace con su N° diario, el mesero resuelto, el cliente inicial y la lista de precios de ese
    /// cliente. Si la mesa tiene una reserva pendiente dentro de la ventana, se la sienta en la cuenta.</summary>
    public async Task<Guid> OpenOrderAsync(Actor actor, OpenOrderRequest r, CancellationToken ct)
    {
        DiningTable? table = null;
        if (r.TableId is { } tid)
        {
            table = await RequireTableAsync(tid, ct);
            // An open order can hold several tables, so the table counts as busy if it appears in
            // any of them.
            if ((await OpenOrdersAsync(ct)).Any(o => o.Tables.Contains(tid)))
            { throw AppException.Conflict("table.occupied", $"La mesa {table.Name} ya tiene una cuenta abierta."); }
            // Reusar una mesa IMPLICA limpiarla.
            table.SetNeedsCleaning(false);
        }
        // El que solo toma pedidos de mesa no abre cuentas de mostrador.
        var counter = table is null && r.Kind == OrderKind.Counter;
        if (counter && actor.OrderTaker)
        { throw AppException.Forbidden("ordertaker.counter", "Este equipo solo toma pedidos de las mesas."); }
        var (waiterId, waiterName) = await waiters.ResolveForOpenAsync(actor, r.WaiterId, r.WaiterPin, table, ct, counter);
        // A table always makes the order OnSite, whatever r.Kind says. Any kind not listed falls
        // back to Takeaway.
        var kind = table is not null ? DiningOrderKind.Table
            : r.Kind == OrderKind.Delivery ? DiningOrderKind.Delivery
            : r.Kind == OrderKind.Tab ? DiningOrderKind.Tab
            : r.Kind == OrderKind.Counter ? DiningOrderKind.Counter
            : DiningOrderKind.Takeout;
        var dailyNumber = await NextDailyNumberAsync(ct);
        // Only counter orders get a default name; other kinds keep TabName as sent, even if blank.
        var tabName = kind == DiningOrderKind.Counter && string.IsNullOrWhiteSpace(r.TabName) ? "MOSTRADOR" : r.TabName;
        var order = new DiningOrder(kind, dailyNumber, table?.Id, tabName, r.Guests, waiterId, waiterName, clock.UtcNow);
        // La cuenta nace a nombre del cliente inicial; si no es el CONSUMIDOR FINAL, se le asigna
        // junto con su lista de precios efectiva.
        var (customerId, _) = await reference.StartingCustomerAsync(ct);
        var fcCustomer = await reference.FinalConsumerAsync(ct);
        // The final consumer keeps the order's default price list; only another starting customer
        // gets theirs.
        if (customerId != fcCustomer.Id)
        {
            order.SetCustomer(customerId, clock.UtcNow);
            var effective = await catalog.EffectivePriceListAsync(customerId, null, ct);
            order.SetPriceList(effective, _ => null, clock.UtcNow);
        }
        if (order.IsTakeaway)
        { order.SetDelivery(r.Delivery?.Phone, r.Delivery?.Address, r.Delivery?.Reference, r.Delivery?.PromisedUtc, clock.UtcNow); }
        data.Add(order);
        if (table is not null && !r.IgnoreReservation)
        {
            var now = clock.UtcNow;
            var reservations = data.Query<Reservation>()
                .Where(x => x.TableId == table.Id && x.Status == ReservationStatus.Pending
                            && x.StartUtc >= now - ReservedAfter && x.StartUtc <= now + ReservedBefore);
            if (r.ReservationId is { } pickedId)
            {
                // Atada a ESTA mesa: el id elegido solo vale si es una reserva pendiente de la mesa.
                reservations = reservations.Where(x => x.Id == pickedId);
            }
            // Takes the earliest pending reservation for this table starting between ReservedAfter
            // before now and ReservedBefore after now; with a chosen id, only that one qualifies.
            var customerReservation = await data.FirstOrDefaultAsync(reservations.OrderBy(x => x.StartUtc), ct);
            // Without a chosen id, finding no reservation is fine. Only an explicit choice that is
            // no longer valid fails, before anything is saved.
            if (customerReservation is null && r.ReservationId is not null)
            {
                throw AppException.Conflict("reservation.not_pending",
                    "La reserva ya no está pendiente para esta mesa. Actualice el plano.");
            }
            customerReservation?.Seat(order.Id);
        }
        // One save commits the order, the table's cleaning flag and the seated reservation
        // together.
        await uow.SaveChangesAsync(ct);
        return order.Id;
    }
}
