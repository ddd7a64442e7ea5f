/*
 * Covers the billing and floor operations on restaurant dining orders: pricing a line across price
 * lists, splitting and moving items, moving, joining and separating tables, bill requests,
 * delivery dispatch and tracking, cancellation, and handing billable lines to a register's sale
 * draft. Eight single-order operations go through MutateAsync, which checks the module and the
 * permission, loads the order, applies a change, saves, may publish a floor event and returns the
 * order DTO. MoveItemsAsync, CancelAsync and BillAsync load and save on their own. Moves and
 * cancellations chain their audit entry to one built by OrderAuditAsync.
 */
using System.Globalization;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Restaurant;

public sealed partial class RestaurantService
{
    /// <summary>
    /// Precio de la línea en cada lista del producto: el precio de la lista más el extra que la línea lleva sobre
    /// el precio base, convertido a la moneda legal.
    /// </summary>
    public async Task<IReadOnlyList<ListPriceDto>> ItemListPricesAsync(
        Actor actor,
        Guid orderId,
        Guid itemId,
        CancellationToken ct = default)
    {
        // Module and permission checks run before any data is loaded.
        RequireModule();
        actor.Require("tables.operate");

        var order = await RequireOrderAsync(orderId, ct);
        var item = order.Item(itemId);

        var product = await data.FirstOrDefaultAsync(data.Query<Product>().Where(p => p.Id == item.ProductId), ct)
            ?? throw AppException.NotFound("product.not_found", "El producto no existe.");

        // The line's extra is its unit price above the base price converted to legal currency.
        // With a base of 10.00 and a line price of 12.50, the extra is 2.50, and each list price
        // in the grid is raised by 2.50. A line priced below base gives 0, so lists are never
        // lowered.
        var conversion = await reference.PriceConversionAsync(order.PriceListId, ct);
        var baseUnit = conversion.ToLegal(await catalog.PriceForAsync(product, null, order.PriceListId, ct));
        var extra = Math.Max(0, item.UnitPrice - baseUnit);

        // The grid is read for the default branch, not for any branch tied to the order.
        var list = await catalog.PriceGridAsync(
            product, null, ct, (await reference.DefaultBranchAsync(ct)).Id);

        // The fourth value is true only for the list the order itself uses.
        return list.Select(p => new ListPriceDto(
            p.priceListId,
            p.label,
            p.price + extra,
            p.priceListId == order.PriceListId,
            p.isAssigned,
            p.minQuantity)).ToList();
    }

    /// <summary>
    /// The change is saved, but no floor event is published because notify is null.
    /// </summary>
    public Task<DiningOrderDto> SplitItemAsync(
        Actor actor, Guid orderId, Guid itemId, SplitItemRequest r, CancellationToken ct = default) =>
        MutateAsync(actor, orderId, order =>
        {
            order.SplitItem(itemId, r.Quantity, clock.UtcNow);
            return Task.CompletedTask;
        }, null, ct);

    public async Task<DiningOrderDto> MoveItemsAsync(
        Actor actor,
        Guid orderId,
        MoveItemsRequest r,
        CancellationToken ct = default)
    {
        actor.Require("tables.operate");
        // An empty selection is rejected before the transaction starts.
        if (r.ItemIds.Count == 0)
        {
            throw new AppException(AppErrorKind.Validation, "order.no_items", "Elija los productos a trasladar.");
        }

        // Loading, target creation, detaching, auditing and the save all run in one transaction.
        // The 0 returned is only the value the transaction body must yield.
        await tx.RunAsync(async () =>
        {
            var source = await RequireOrderAsync(orderId, ct);

            DiningOrder target;
            // When both a target order and a target table are given, the order wins.
            if (r.TargetOrderId is { } existingId)
            {
                target = await RequireOrderAsync(existingId, ct);
            }
            else if (r.TargetTableId is { } tableId)
            {
                // An open order already on the target table receives the items. Only when none
                // exists is a new table order opened for one guest, with the next daily number and
                // the source's waiter.
                target = (await OpenOrdersAsync(ct)).FirstOrDefault(o => o.Tables.Contains(tableId))!;
                if (target is null)
                {
                    var table = await RequireTableAsync(tableId, ct);
                    target = new DiningOrder(
                        DiningOrderKind.Table,
                        await NextDailyNumberAsync(ct),
                        tableId: table.Id,
                        tabName: null,
                        guests: 1,
                        waiterId: source.WaiterId,
                        waiterName: source.WaiterName,
                        nowUtc: clock.UtcNow);
                    // The table now holds an order, so it is cleared for cleaning, and the new
                    // order is queued for insert.
                    table.SetNeedsCleaning(false);
                    data.Add(target);
                }
            }
            else
            {
                throw new AppException(AppErrorKind.Validation, "order.target", "Elija la mesa o la cuenta de destino.");
            }

            // The check runs after resolution, so it also catches a target table whose open order
            // is the source itself.
            if (target.Id == source.Id)
            {
                throw new AppException(AppErrorKind.Validation, "order.same", "El destino es la misma cuenta.");
            }

            // El traslado queda en la bitácora con producto por producto: quién, de dónde a dónde y a qué hora es
            // justo lo que se pide cuando un mesero le pasa cosas a otro sin dejar rastro.
            var moved = source.DetachItems(r.ItemIds, clock.UtcNow);

            // The audit is built between DetachItems and AttachItems from the detached lines at
            // their full quantity. Its entry is then attached to the items_moved entry through
            // With.
            var moveEntry = await OrderAuditAsync(actor, source, moved.Select(i => (i, i.Quantity)).ToList(), null, ct);
            target.AttachItems(moved, clock.UtcNow);

            audit.Add(new AuditEntry(
                    occurredUtc: clock.UtcNow,
                    action: "restaurant.items_moved",
                    userId: actor.UserId,
                    authorizedById: null,
                    terminal: actor.Terminal,
                    details: $"{moved.Count} producto(s) de la cuenta {source.DailyNumber} a la {target.DailyNumber}")
                .With(moveEntry));
            await uow.SaveChangesAsync(ct);
            return 0;
        }, ct);

        // The event is published only after the transaction has finished, and the DTO returned is
        // the source order's, not the target's.
        await events.PublishAsync(RestaurantChange.Floor, ct);
        return await GetAsync(actor, orderId, ct);
    }

    /// <summary>
    /// Mueve la cuenta a otra mesa. Las que deja libres quedan por limpiar.
    /// </summary>
    public Task<DiningOrderDto> MoveOrderAsync(
        Actor actor,
        Guid orderId,
        Guid tableId,
        CancellationToken ct = default) =>
        MutateAsync(actor, orderId, async order =>
        {
            var table = await RequireTableAsync(tableId, ct);
            // The destination must be free, though a table already held by this same order passes.
            await EnsureTableFreeAsync(table, order.Id, ct);

            // Any table the order held besides the destination is flagged for cleaning, unless the
            // order still lists it after MoveToTable. For example, moving from tables A and B to C
            // flags A and B, while moving from A and B to B flags only A.
            var previous = order.Tables;
            order.MoveToTable(tableId, clock.UtcNow);
            table.SetNeedsCleaning(false);

            foreach (var freed in await data.ListAsync(data.Query<DiningTable>()
                .Where(t => previous.Contains(t.Id) && t.Id != tableId), ct))
            {
                if (!order.Tables.Contains(freed.Id))
                {
                    freed.SetNeedsCleaning(true);
                }
            }
        }, RestaurantChange.Floor, ct);

    /// <summary>Sienta a más comensales en la misma cuenta — mesas contiguas que se juntaron, por ejemplo.</summary>
    public Task<DiningOrderDto> JoinTableAsync(
        Actor actor,
        Guid orderId,
        Guid tableId,
        CancellationToken ct = default) =>
        MutateAsync(actor, orderId, async order =>
        {
            var table = await RequireTableAsync(tableId, ct);
            // Joining uses the same free-table check as moving, and the joined table is cleared
            // for cleaning.
            await EnsureTableFreeAsync(table, order.Id, ct);

            order.AddTable(tableId, clock.UtcNow);
            table.SetNeedsCleaning(false);
        }, RestaurantChange.Floor, ct);

    /// <summary>
    /// Quita una mesa de la cuenta sin mover nada; es lo contrario de <see cref="JoinTableAsync"/>.
    /// </summary>
    public Task<DiningOrderDto> SeparateTableAsync(
        Actor actor,
        Guid orderId,
        Guid tableId,
        CancellationToken ct = default) =>
        MutateAsync(
            actor,
            orderId,
            order =>
            {
                // Unlike MoveOrderAsync, this leaves the removed table's cleaning flag as it was.
                order.RemoveTable(tableId, clock.UtcNow);
                return Task.CompletedTask;
            },
            RestaurantChange.Floor,
            ct);

    /// <summary>Marca que la cuenta fue pedida.</summary>
    public Task<DiningOrderDto> RequestBillAsync(
        Actor actor,
        Guid orderId,
        CancellationToken ct = default) =>
        MutateAsync(actor, orderId, order =>
        {
            order.RequestBill(clock.UtcNow);
            return Task.CompletedTask;
        }, RestaurantChange.Floor, ct);

    public Task<DiningOrderDto> UpdateDeliveryAsync(
        Actor actor,
        Guid orderId,
        DeliveryInput r,
        CancellationToken ct = default) =>
        MutateAsync(actor, orderId, order =>
        {
            // The delivery fields are passed to the domain unchanged, with the current time.
            order.SetDelivery(r.Phone, r.Address, r.Reference, r.PromisedUtc, clock.UtcNow);
            return Task.CompletedTask;
        }, RestaurantChange.Floor, ct);

    /// <summary>Sale el pedido: queda en reparto hasta que se marque como entregado.</summary>
    public Task<DiningOrderDto> DispatchAsync(
        Actor actor,
        Guid orderId,
        DispatchRequest r,
        CancellationToken ct = default) =>
        MutateAsync(actor, orderId, order =>
        {
            order.Dispatch(r.Courier, clock.UtcNow);
            // The audit text reads "Pedido <daily number> <kind label>". The " con <courier>"
            // suffix is added only when the order has a courier after Dispatch.
            audit.Add(new AuditEntry(
                occurredUtc: clock.UtcNow,
                action: "restaurant.dispatched",
                userId: actor.UserId,
                authorizedById: null,
                terminal: actor.Terminal,
                details: $"Pedido {order.DailyNumber} {KindLabel(order)}" +
                         (order.Courier is { } c ? $" con {c}" : "")));
            return Task.CompletedTask;
        }, RestaurantChange.Floor, ct);

    /// <summary>Entregado. Aún falta cobrarlo.</summary>
    public Task<DiningOrderDto> MarkDeliveredAsync(
        Actor actor,
        Guid orderId,
        CancellationToken ct = default) =>
        MutateAsync(actor, orderId, order =>
        {
            order.MarkDelivered(clock.UtcNow);
            return Task.CompletedTask;
        }, RestaurantChange.Floor, ct);

    private async Task<List<DeliverySummaryDto>> DeliveriesAsync(CancellationToken ct)
    {
        // Pedidos para llevar y a domicilio de las últimas veinticuatro horas, sin los cancelados, que siguen
        // pendientes de entrega.
        var since = clock.UtcNow.AddHours(-24);
        // Kind, age and status are filtered in the query, oldest first. IsDeliveryPending is
        // applied in memory afterwards.
        var orders = await data.ListAsync(data.Query<DiningOrder>()
            .Where(o => (o.Kind == DiningOrderKind.Takeout || o.Kind == DiningOrderKind.Delivery) &&
                        o.OpenedUtc >= since && o.Status != DiningOrderStatus.Cancelled)
            .OrderBy(o => o.OpenedUtc), ct);

        // The enum casts map by numeric value, and a missing delivery status counts as Pending.
        // The paid amount sums lines already tied to a sale. The three counts cover non-voided
        // lines, lines sent to the kitchen and lines that are ready.
        return orders.Where(o => o.IsDeliveryPending).Select(o => new DeliverySummaryDto(
            o.Id,
            (OrderKind)o.Kind,
            o.DailyNumber,
            o.TabName,
            o.Phone,
            o.Address,
            o.AddressReference,
            o.PromisedUtc,
            o.Courier,
            (DeliveryState)(o.DeliveryStatus ?? DeliveryStatus.Pending),
            (OrderState)o.Status,
            o.Total,
            o.Items.Where(i => i.PaidSaleId is not null).Sum(i => i.Total),
            o.Items.Count(i => i.Status != OrderItemStatus.Voided),
            o.Items.Count(i => i.Status == OrderItemStatus.Sent),
            o.Items.Count(i => i.Status == OrderItemStatus.Ready),
            o.OpenedUtc,
            o.WaiterName)).ToList();
    }

    /// <summary>
    /// Any kind other than takeout, delivery or counter, Table included, falls to the last arm.
    /// </summary>
    private static string KindLabel(DiningOrder o) => o.Kind switch
    {
        DiningOrderKind.Takeout => "LLEVAR " + o.TabName,
        DiningOrderKind.Delivery => "DOMICILIO " + o.TabName,
        DiningOrderKind.Counter => "MOSTRADOR",
        _ => "BARRA " + o.TabName,
    };

    public async Task CancelAsync(Actor actor, Guid orderId, CancellationToken ct = default)
    {
        actor.Require("tables.operate");
        var order = await RequireOrderAsync(orderId, ct);

        // Lo que quedaba por cobrar queda en la bitácora junto con el cierre de la cuenta.
        var entry = await OrderAuditAsync(actor, order, order.Billable.Select(i => (i, i.Quantity)).ToList(), null, ct);
        order.Cancel(clock.UtcNow);
        audit.Add(new AuditEntry(
                occurredUtc: clock.UtcNow,
                action: "restaurant.order_cancelled",
                userId: actor.UserId,
                authorizedById: null,
                terminal: actor.Terminal,
                details: $"Cuenta {order.DailyNumber} cerrada sin consumo")
            .With(entry));
        await uow.SaveChangesAsync(ct);

        await events.PublishAsync(RestaurantChange.Floor, ct);
    }

    /// <summary>
    /// Lleva a la caja lo que falta cobrar de la cuenta, o solo las líneas elegidas. Las cortesías salen en la
    /// misma venta.
    /// </summary>
    public async Task<DraftDto> BillAsync(
        Actor actor,
        Guid orderId,
        BillOrderRequest r,
        CancellationToken ct = default)
    {
        // Billing needs the sales permission rather than the table permission used elsewhere in
        // this service.
        actor.Require("sales.create");

        // Una venta en curso no se pierde: la caja elige qué hacer con ella antes de cobrar la mesa. El borrador
        // que pertenece a una cuenta sí entra.
        var draft = await pos.GetOrCreateDraftAsync(actor, r.RegisterId, ct);
        var saleDraft = await pos.RequireDraftAsync(actor, draft.Id, ct);
        // An empty draft, or one already tied to a dining order, goes on and is refilled by
        // LoadDiningOrder.
        if (saleDraft.Lines.Count > 0 && saleDraft.DiningOrderId is null)
        {
            throw AppException.Conflict(
                "draft.busy", "La caja tiene una venta en curso. Cóbrela o póngala en espera antes de cobrar la mesa.");
        }

        var order = await RequireOrderAsync(orderId, ct);

        var available = order.Billable.ToList();
        // Without item ids, every billable line is billed. Ids that are not billable are ignored:
        // with billable A, B and C and a request for B and D, only B is billed.
        var chosen = r.ItemIds is { Count: > 0 }
            ? available.Where(i => r.ItemIds.Contains(i.Id)).ToList()
            : available;
        if (chosen.Count == 0)
        {
            throw new AppException(AppErrorKind.Validation, "order.nothing_to_bill", "No hay productos por cobrar.");
        }

        // Each distinct product is loaded once and looked up by id when the lines are built.
        var productIds = chosen.Select(i => i.ProductId).Distinct().ToList();
        var products = (await data.ListAsync(
                data.Query<Product>().Where(p => productIds.Contains(p.Id)), ct))
            .ToDictionary(p => p.Id);

        // Consumo de las opciones elegidas en cada línea.
        var consumption = await OptionConsumptionAsync(chosen, ct);

        // Courtesy lines carry Guid.Empty as their reason, and other lines carry null. Every
        // chosen line has a consumption entry, and it is empty when no stock-taking option was
        // picked.
        saleDraft.LoadDiningOrder(
            order.Id,
            chosen.Select(i => (
                i.Id,
                products[i.ProductId],
                Quantity: i.Quantity,
                UnitPrice: i.UnitPrice,
                Description: Describe(i),
                IsCourtesy: i.IsCourtesy,
                CourtesyReasonId: i.IsCourtesy ? Guid.Empty : (Guid?)null,
                Extra: consumption.GetValueOrDefault(i.Id))).ToList(),
            order.WaiterId,
            order.WaiterName,
            clock.UtcNow);

        // Sin cliente en la cuenta se cobra a consumidor final; si el negocio lo pide, el cliente queda por asignar.
        saleDraft.SetCustomer(order.CustomerId ?? (await reference.FinalConsumerAsync(ct)).Id, clock.UtcNow);
        // The customer is left pending only when the order has none and the business asks for one
        // at the register.
        if (order.CustomerId is null
            && (await reference.BusinessAsync(ct)).PosCustomer == PosCustomerMode.Ask)
        {
            saleDraft.MarkCustomerPending();
        }
        // The selector hands back each line's own unit price.
        saleDraft.SetPriceList(order.PriceListId, l => l.UnitPrice, clock.UtcNow);

        // Lines are sent to the kitchen on billing only for counter orders or when the business
        // sends on bill. Otherwise the sent list is empty.
        var sent = (order.Kind == DiningOrderKind.Counter || (await reference.BusinessAsync(ct)).KitchenSendOnBill)
            ? order.SendForBilling(chosen.Select(i => i.Id).ToList(), clock.UtcNow)
            : [];

        var tickets = await EmitAsync(order, sent, KitchenTicketKind.Order, null, ct);
        await uow.SaveChangesAsync(ct);
        // Kitchen follow-up runs after the save, and only when lines were actually sent.
        if (sent.Count > 0)
        {
            await AfterKitchenChangeAsync(tickets, ct);
        }
        return await pos.ToDtoAsync(saleDraft, ct);
    }

    /// <summary>
    /// What the chosen options of each line take from stock, per unit of the line ("product|quantity"
    /// entries separated by ';', as the sale records its consumption); options of "remove" groups
    /// take nothing.
    /// </summary>
    private async Task<Dictionary<Guid, string>> OptionConsumptionAsync(IReadOnlyList<DiningOrderItem> items, CancellationToken ct)
    {
        // ModifierIds holds "id" or "id*factor" entries separated by ','.
        static IEnumerable<(Guid Id, decimal Factor)> Picked(DiningOrderItem i) =>
            (i.ModifierIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(e => e.Split('*'))
                .Select(p => (Guid.Parse(p[0]), p.Length > 1 ? decimal.Parse(p[1], CultureInfo.InvariantCulture) : 1m));
        // Ids are parsed in invariant culture, so a factor uses a dot, as in "id*1.5". A malformed
        // entry makes Guid.Parse or decimal.Parse throw. The database is not queried when no line
        // has options.
        var ids = items.SelectMany(Picked).Select(p => p.Id).Distinct().ToList();
        var groups = ids.Count == 0 ? [] : await data.ListAsync(data.Query<ModifierGroup>()
            .Where(g => g.Kind != ModifierKind.Remove && g.Options.Any(o => ids.Contains(o.Id))), ct);
        // Options with no product take nothing from stock and are dropped.
        var options = groups.SelectMany(g => g.Options).Where(o => o.ProductId != null && ids.Contains(o.Id)).ToDictionary(o => o.Id);
        // If option X has quantity 0.5 for product P and is picked as "X*2", the line gets
        // "P|1.0". Several options are joined with ';', and an option picked twice appears twice.
        return items.ToDictionary(i => i.Id, i => string.Join(';', Picked(i).Where(p => options.ContainsKey(p.Id))
            .Select(p => $"{options[p.Id].ProductId}|{(options[p.Id].Quantity * p.Factor).ToString(CultureInfo.InvariantCulture)}")));
    }

    private async Task<DiningOrderDto> MutateAsync(
        Actor actor,
        Guid orderId,
        Func<DiningOrder, Task> change,
        RestaurantChange? notify,
        CancellationToken ct)
    {
        // The change runs before the single save, so any audit entry it adds is committed with the
        // order. A null notify skips the event.
        RequireModule();
        actor.Require("tables.operate");

        var order = await RequireOrderAsync(orderId, ct);
        await change(order);
        await uow.SaveChangesAsync(ct);
        if (notify is { } what)
        {
            await events.PublishAsync(what, ct);
        }
        return await ToDtoAsync(order, ct);
    }
}
