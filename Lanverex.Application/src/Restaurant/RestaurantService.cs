/*
 * Runs the dining-order workflow for tables: opening orders, editing lines, sending and marching
 * courses to the kitchen, voids, courtesies, price and price-list changes, and customer
 * assignment. Most line edits go through MutateAsync with a lambda that changes the loaded order
 * and adds audit entries. The kitchen operations each run inside tx.RunAsync, collect the emitted
 * ticket ids into a list declared outside the transaction, and hand them to
 * AfterKitchenChangeAsync only after the transaction returns. Public methods check the actor's
 * permission first and finish by re-reading the order through GetAsync.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Restaurant;
using Microsoft.Extensions.DependencyInjection;

namespace Lanverex.Application.Restaurant;

public sealed partial class RestaurantService(
    IDataStore data,
    IUnitOfWork uow,
    ITransactionRunner tx,
    IAuditLog audit,
    IClock clock,
    IModuleGate modules,
    AuthorizationGuard guard,
    ReferenceData reference,
    CatalogService catalog,
    PosService pos,
    IRestaurantEvents events,
    IKitchenPrinter printer,
    IBrandProvider brand,
    WaiterService waiters,
    Lanverex.Application.Reporting.Documents.DesignedDocuments designs)
{
    /// <summary>
    /// Clears the table's needs-cleaning flag. The floor event is published only after
    /// SaveChangesAsync, so listeners are notified of a change that is already persisted.
    /// </summary>
    public async Task SetTableCleanAsync(Actor actor, Guid tableId, CancellationToken ct = default)
    {
        actor.Require("tables.operate");
        (await RequireTableAsync(tableId, ct)).SetNeedsCleaning(false);
        await uow.SaveChangesAsync(ct);
        await events.PublishAsync(RestaurantChange.Floor, ct);
    }

    public async Task<DiningOrderDto> OpenAsync(Actor actor, OpenOrderRequest r, CancellationToken ct = default)
    {
        // Only this entry point checks the module gate here, and it does so before the permission
        // check.
        RequireModule();
        actor.Require("tables.operate");

        // The transaction yields the new order id. The floor event and the re-read happen outside
        // it, after it has completed.
        var orderId = await tx.RunAsync(() => OpenOrderAsync(actor, r, ct), ct);
        await events.PublishAsync(RestaurantChange.Floor, ct);
        // GetAsync builds the returned DTO and checks tables.operate again.
        return await GetAsync(actor, orderId, ct);
    }

    public async Task<DiningOrderDto> GetAsync(Actor actor, Guid orderId, CancellationToken ct = default)
    {
        actor.Require("tables.operate");
        var order = await RequireOrderAsync(orderId, ct);
        return await ToDtoAsync(order, ct);
    }

    public Task<DiningOrderDto> UpdateAsync(Actor actor, Guid orderId, UpdateOrderRequest r, CancellationToken ct = default) =>
        MutateAsync(actor, orderId, async order =>
        {
            // Guests, notes and course staggering are overwritten on every update, but the waiter
            // changes only when a different id is supplied. A null WaiterId leaves the current
            // waiter in place.
            order.SetGuests(r.Guests);
            order.SetNotes(r.Notes);
            order.SetStagger(r.StaggerCourses);
            if (r.WaiterId is Guid wid && wid != order.WaiterId)
            {
                // Captured before AssignWaiter, so the audit text can show the old name next to
                // the new one.
                var before = order.WaiterName;
                // The third value is the authorizing user, which the audit entry records.
                var (waiterId, waiterName, authorized) = await waiters.ResolveForChangeAsync(actor, wid, r.AuthorizationId, ct);
                order.AssignWaiter(waiterId, waiterName, clock.UtcNow);
                audit.Add(new AuditEntry(clock.UtcNow, "restaurant.waiter_changed", actor.UserId, authorized, actor.Terminal,
                    $"Cuenta {order.DailyNumber}: {before} → {waiterName}"));
            }
        }, RestaurantChange.Floor, ct);

    public Task<DiningOrderDto> AddItemAsync(Actor actor, Guid orderId, AddOrderItemRequest r, CancellationToken ct = default) =>
        MutateAsync(actor, orderId, order => AddItemAsync(order, r, ct, actor), RestaurantChange.Floor, ct);

    public Task<DiningOrderDto> UpdateItemAsync(Actor actor, Guid orderId, Guid itemId, UpdateOrderItemRequest r, CancellationToken ct = default) =>
        MutateAsync(actor, orderId, async order =>
        {
            var previous = order.Item(itemId);
            // Read before UpdatePending changes the line, because the audit needs the old
            // quantity.
            var before = previous.Quantity;
            order.UpdatePending(itemId, r.Quantity, r.Note, clock.UtcNow);
            // Only reductions are audited. For example, going from 3 to 1 records a removed
            // quantity of 2, while increases leave no audit entry.
            if (r.Quantity < before)
                audit.Add(new AuditEntry(clock.UtcNow, "restaurant.quantity_reduced", actor.UserId, default, actor.Terminal,
                    $"Cuenta {order.DailyNumber}: {previous.ProductName} {Qty(before)} → {Qty(r.Quantity)}")
                    .With(await OrderAuditAsync(actor, order, [(previous, before - r.Quantity)], null, ct)));
        }, null, ct);

    public Task<DiningOrderDto> RemoveItemAsync(Actor actor, Guid orderId, Guid itemId, CancellationToken ct = default) =>
        MutateAsync(actor, orderId, async order =>
        {
            var item = order.Item(itemId);
            // Built while the line is still pending, before RemovePending alters the order.
            var context = await OrderAuditAsync(actor, order, [(item, item.Quantity)], null, ct);
            order.RemovePending(itemId, clock.UtcNow);
            audit.Add(new AuditEntry(clock.UtcNow, "restaurant.item_removed", actor.UserId, default, actor.Terminal,
                $"Cuenta {order.DailyNumber}: {Qty(item.Quantity)} x {item.ProductName}").With(context));
        }, RestaurantChange.Floor, ct);

    public async Task<DiningOrderDto> SendAsync(Actor actor, Guid orderId, CancellationToken ct = default)
    {
        actor.Require("tables.operate");
        // Declared outside the transaction lambda, so the ids it collects are still available to
        // AfterKitchenChangeAsync after the commit.
        var tickets = new List<Guid>();
        await tx.RunAsync(async () =>
        {
            var order = await RequireOrderAsync(orderId, ct);
            var sent = order.SendPending(clock.UtcNow);
            // Throws only when nothing was sent and no Held line remains. If held lines remain,
            // the call succeeds without creating tickets.
            if (sent.Count == 0 && !order.Items.Any(i => i.Status == OrderItemStatus.Held))
                throw new AppException(AppErrorKind.Validation, "order.nothing_to_send", "No hay productos nuevos para enviar a cocina.");
            tickets.AddRange(await EmitAsync(order, sent, KitchenTicketKind.Order, null, ct));
            await uow.SaveChangesAsync(ct);
            // The return value only meets RunAsync's result type.
            return 0;
        }, ct);
        // Ticket follow-up runs only after the transaction has completed, so it never acts on ids
        // from a rolled-back send.
        await AfterKitchenChangeAsync(tickets, ct);
        return await GetAsync(actor, orderId, ct);
    }

    public async Task<DiningOrderDto> MarchAsync(Actor actor, Guid orderId, CancellationToken ct = default)
    {
        actor.Require("tables.operate");
        await MarchCoreAsync(orderId, ct);
        return await GetAsync(actor, orderId, ct);
    }

    private async Task MarchCoreAsync(Guid orderId, CancellationToken ct)
    {
        var tickets = new List<Guid>();
        await tx.RunAsync(async () =>
        {
            var order = await RequireOrderAsync(orderId, ct);
            // MarchNextCourse returns the lines it released. They are emitted as order tickets
            // carrying the "MARCHAR" label.
            var marched = order.MarchNextCourse(clock.UtcNow);
            tickets.AddRange(await EmitAsync(order, marched, KitchenTicketKind.Order, "MARCHAR", ct));
            await uow.SaveChangesAsync(ct);
            return 0;
        }, ct);
        await AfterKitchenChangeAsync(tickets, ct);
    }

    public async Task<DiningOrderDto> VoidItemAsync(Actor actor, Guid orderId, Guid itemId, VoidItemRequest r, CancellationToken ct = default)
    {
        actor.Require("tables.operate");
        var tickets = new List<Guid>();
        await tx.RunAsync(async () =>
        {
            var order = await RequireOrderAsync(orderId, ct);
            var item = order.Item(itemId);
            Guid? authorizedBy = null;
            // Authorization is demanded only for lines already Sent or Ready. Voiding any other
            // line leaves authorizedBy null.
            if (item.Status is OrderItemStatus.Sent or OrderItemStatus.Ready)
                authorizedBy = await guard.RequireAsync(actor, "tables.void-sent", r.AuthorizationId, "restaurant.item_voided", ct);
            // The audit context is taken before VoidItem changes the line's state.
            var context = await OrderAuditAsync(actor, order, [(item, item.Quantity)], r.Reason, ct);
            // A void ticket for this single line is emitted only when VoidItem returns true. The
            // audit entry is written either way.
            if (order.VoidItem(itemId, r.Reason, actor.UserId, clock.UtcNow))
                tickets.AddRange(await EmitAsync(order, [item], KitchenTicketKind.Void, null, ct));
            audit.Add(new AuditEntry(clock.UtcNow, "restaurant.item_voided", actor.UserId, authorizedBy, actor.Terminal,
                $"Cuenta {order.DailyNumber}: {Qty(item.Quantity)} x {item.ProductName}. Motivo: {r.Reason.Trim()}").With(context));
            await uow.SaveChangesAsync(ct);
            return 0;
        }, ct);
        await AfterKitchenChangeAsync(tickets, ct);
        return await GetAsync(actor, orderId, ct);
    }

    public Task<DiningOrderDto> SetCourtesyAsync(Actor actor, Guid orderId, Guid itemId, CourtesyRequest r, CancellationToken ct = default) =>
        MutateAsync(actor, orderId, async order =>
        {
            var item = order.Item(itemId);
            // A null reason clears the courtesy and returns at once, with no authorization and no
            // audit entry.
            if (r.Reason is null) { order.SetCourtesy(itemId, null, null, clock.UtcNow); return; }
            var by = await guard.RequireAsync(actor, "sales.courtesy", r.AuthorizationId, "restaurant.courtesy", ct);
            var context = await OrderAuditAsync(actor, order, [(item, item.Quantity)], r.Reason, ct);
            // If the guard returns null, the actor is recorded as the person who granted the
            // courtesy.
            order.SetCourtesy(itemId, r.Reason, by ?? actor.UserId, clock.UtcNow);
            audit.Add(new AuditEntry(clock.UtcNow, "restaurant.courtesy", actor.UserId, by, actor.Terminal,
                $"Cuenta {order.DailyNumber}: {Qty(item.Quantity)} x {item.ProductName} ({item.Quantity * item.UnitPrice:N0}). Motivo: {r.Reason.Trim()}").With(context));
        }, RestaurantChange.Floor, ct);

    public Task<DiningOrderDto> SetItemPriceAsync(Actor actor, Guid orderId, Guid itemId, ItemPriceRequest r, CancellationToken ct = default) =>
        MutateAsync(actor, orderId, async order =>
        {
            var item = order.Item(itemId);
            var before = item.UnitPrice;
            // An unchanged price returns early, so no authorization is asked for and nothing is
            // audited.
            if (r.UnitPrice == before) return;
            // A raise needs the sales.price-raise permission, while any decrease needs
            // sales.price-change.
            Guid? by = await guard.RequireAsync(actor, r.UnitPrice > before ? "sales.price-raise" : "sales.price-change",
                r.AuthorizationId, "sales.price_change", ct);
            order.SetItemPrice(itemId, r.UnitPrice, clock.UtcNow);
            // The audit value is the discount given: (before - new) x quantity, rounded to 2
            // places. For example, 10.00 to 8.50 with a quantity of 3 gives 4.50, and a raise
            // gives a negative value.
            var context = await OrderAuditAsync(actor, order, [(item, item.Quantity)], null, ct, value: Math.Round((before - r.UnitPrice) * item.Quantity, 2));
            audit.Add(new AuditEntry(clock.UtcNow, "sales.price_change", actor.UserId, by, actor.Terminal,
                $"Cuenta {order.DailyNumber}: {Qty(item.Quantity)} x {item.ProductName}: {before:N0} → {r.UnitPrice:N0}").With(context));
        }, RestaurantChange.Floor, ct);

    public Task<DiningOrderDto> SetCustomerAsync(Actor actor, Guid orderId, SetOrderCustomerRequest r, CancellationToken ct = default) =>
        MutateAsync(actor, orderId, async order =>
        {
            var customerId = await reference.OrderCustomerAsync(r.CustomerId, ct);
            // The active-customer check runs only when a customer id was resolved. A null result
            // skips it.
            if (customerId is Guid cid && !await data.AnyAsync(data.Query<Customer>().Where(c => c.Id == cid && c.IsActive), ct))
                throw AppException.NotFound("customer.not_found", "Cliente no encontrado.");
            order.SetCustomer(customerId, clock.UtcNow);
            // With no customer, or with the final consumer, the order drops to a null price list.
            // Any other customer gets its effective list.
            var newList = customerId is null || customerId == (await reference.FinalConsumerAsync(ct)).Id
                ? null : await catalog.EffectivePriceListAsync(customerId, null, ct);
            // Lines are repriced only when the resulting list differs from the current one.
            if (newList != order.PriceListId) await RepriceAsync(order, newList, ct);
        }, RestaurantChange.Floor, ct);

    public Task<DiningOrderDto> SetPriceListAsync(Actor actor, Guid orderId, SetPriceListRequest r, CancellationToken ct = default) =>
        MutateAsync(actor, orderId, async order =>
        {
            // Choosing the same list does nothing and asks for no authorization.
            if (r.PriceListId == order.PriceListId) return;
            // The new list's name is resolved against the default branch and the old one with no
            // branch. Both names, and the authorization, are obtained before any repricing.
            var name = await pos.PriceListNameAsync(r.PriceListId, (await reference.DefaultBranchAsync(ct)).Id, ct);
            var before = await pos.PriceListNameAsync(order.PriceListId, null, ct);
            var by = await guard.RequireAsync(actor, "sales.price-change", r.AuthorizationId, "sales.price_change", ct);
            await RepriceAsync(order, r.PriceListId, ct);
            audit.Add(new AuditEntry(clock.UtcNow, "sales.price_change", actor.UserId, by, actor.Terminal,
                $"Cuenta {order.DailyNumber}: lista de precios {before} → {name}"));
        }, RestaurantChange.Floor, ct);

    private async Task RepriceAsync(DiningOrder order, Guid? list, CancellationToken ct)
    {
        // Distinct product ids let all billable products load in one query.
        var ids = order.Billable.Select(i => i.ProductId).Distinct().ToList();
        var products = (await data.ListAsync(data.Query<Product>().Where(p => ids.Contains(p.Id)), ct)).ToDictionary(p => p.Id);
        var oldConversion = await reference.PriceConversionAsync(order.PriceListId, ct);
        var newConversion = await reference.PriceConversionAsync(list, ct);
        var prices = new Dictionary<Guid, decimal>();
        // Courtesy lines are skipped. Lines whose product is not found also get no entry, so the
        // lookup passed to SetPriceList returns null for both.
        foreach (var item in order.Billable.Where(i => !i.IsCourtesy))
            if (products.TryGetValue(item.ProductId, out var product))
            {
                var oldBase = oldConversion.ToLegal(await catalog.PriceForAsync(product, null, order.PriceListId, ct));
                var newBase = newConversion.ToLegal(await catalog.PriceForAsync(product, null, list, ct));
                // Any manual adjustment is kept by shifting the current price by the change in
                // base price, floored at 0. For example, with an old base of 100, a current price
                // of 90 and a new base of 120, the new price is 110.
                prices[item.Id] = Math.Max(0, item.UnitPrice - oldBase + newBase);
            }
        order.SetPriceList(list, i => prices.TryGetValue(i.Id, out var price) ? price : null, clock.UtcNow);
    }
}
