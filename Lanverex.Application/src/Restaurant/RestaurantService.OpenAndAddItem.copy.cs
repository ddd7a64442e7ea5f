// Other versions of RestaurantService members, out of the build (README, "Files left out of the build"):
// the built ones are named beside each.
namespace Lanverex.Application.Restaurant;

public sealed partial class RestaurantService
{
    // OpenAsync's own order opening, on a DiningOrder(tableId, kind, userId, ...) constructor, an
    // OpenOrderRequest.Notes/AuthorizationId and DiningTable.IsOccupied found nowhere; built:
    // OpenOrderAsync in RestaurantService.OpenOrder.cs, which OpenAsync runs in its transaction.
    private async Task OpenAsyncCopy(Actor actor, OpenOrderRequest r, CancellationToken ct)
    {
        // Every step, from the table check through the save, runs inside tx.RunAsync, and the new
        // order's id is what it returns.
        var orderId = await tx.RunAsync(async () =>
        {
            if (r.TableId != null)
            {
                // Only table orders are checked. When TableId is null, no table is looked up, and
                // an occupied table is refused before anything is added.
                var t = await RequireTableAsync(r.TableId.Value, ct);
                if (t.IsOccupied) throw new AppException(AppErrorKind.Conflict, "table.occupied", "Esta mesa ya tiene una cuenta abierta.");
            }
            // The waiter id and name come from this resolution. A non-null waiterAuth means the
            // assignment needed an authorization and is audited below.
            var (waiterId, waiterName, waiterAuth) = await waiters.ResolveForChangeAsync(actor, r.WaiterId, r.AuthorizationId, ct);
            // A guest count of zero or less is stored as 1.
            var order = new DiningOrder(r.TableId, r.Kind, actor.UserId, waiterId, waiterName, r.Guests > 0 ? r.Guests : 1, clock.UtcNow);
            if (!string.IsNullOrWhiteSpace(r.Notes)) order.SetNotes(r.Notes);
            data.Add(order);
            // The assignment is audited only when an authorization was returned, and that
            // authorization goes on the entry alongside the actor.
            if (waiterAuth != null) audit.Add(new AuditEntry(clock.UtcNow, "restaurant.waiter_changed", actor.UserId, waiterAuth, actor.Terminal,
                $"Cuenta {order.DailyNumber}: asignada a {waiterName} al abrir").With(await OrderRefsAsync(order, ct)));
            // The price list is set after the order is added, using the list
            // EffectivePriceListAsync returns for a null argument.
            order.SetPriceList(await reference.EffectivePriceListAsync(null, ct), _ => null, clock.UtcNow);
            // There is a single SaveChangesAsync inside the transaction, so the order, its audit
            // entry and its price list are saved together.
            await uow.SaveChangesAsync(ct);
            return order.Id;
        }, ct);
    }

    // AddItemAsync on CatalogService.ResolveSaleLinesAsync, SaleLineRequest, PriceSnapshot,
    // DiningOrder.AddPending and DiningOrderItemModifier, found nowhere; built: the private
    // AddItemAsync in RestaurantService.AddItem.cs (Domain's DiningOrder.AddItem), to which it hands on.
    public Task<DiningOrderDto> AddItemAsync(Actor actor, Guid orderId, AddOrderItemRequest r, CancellationToken ct = default) =>
        MutateAsync(actor, orderId, async order =>
        {
            // Exactly one request line is sent, and lines[0] is its resolved result.
            var lines = (await catalog.ResolveSaleLinesAsync(actor,
                [new SaleLineRequest(r.ProductId, r.Quantity, r.Modifiers.Select(m => m.ModifierId).ToArray(), r.Note, Pricing: r.Pricing, PriceListId: order.PriceListId)], ct)).ToList();
            var (productId, quantity, unitPrice, modifiers, note) = lines[0];
            // When the order has a price list but the resolved price carries no snapshot, one is
            // built from PriceForAsync for that list. A product that cannot be found raises
            // NotFound.
            if (order.PriceListId != null && unitPrice.Snapshot == null)
            {
                var product = await catalog.FindProductAsync(productId, ct)
                    ?? throw AppException.NotFound("product.not_found", "Producto no encontrado.");
                unitPrice = unitPrice with { Snapshot = new PriceSnapshot(
                    await catalog.PriceForAsync(product, r.Pricing, order.PriceListId, ct),
                    order.PriceListId!.Value, "Lista de precios de la mesa") };
            }
            var names = await catalog.ProductNamesAsync([productId], ct);
            var modDelta = modifiers.Sum(m => m.PriceDelta);

            // The stored unit price is the manual price when IsManual is set, otherwise the base
            // price, plus every modifier delta. For example, a base of 10 with deltas of 2 and 1.5
            // gives 13.5.
            var line = order.AddPending(productId, names[productId], quantity, (unitPrice.IsManual ? unitPrice.UnitPrice : unitPrice.Base) + modDelta,
                modifiers.Select(m => new DiningOrderItemModifier(null, m.ModifierId, m.Name, m.PriceDelta)).ToList(), note, clock.UtcNow);
            // The override records the price without modifier deltas, along with the snapshot's
            // list id and name.
            if (unitPrice.Snapshot != null)
                line.PriceOverride(clock.UtcNow, unitPrice.IsManual ? unitPrice.UnitPrice : unitPrice.Base, unitPrice.Snapshot.PriceListId, unitPrice.Snapshot.Name);
            // The quantity appears with up to three decimals, so 1.5 shows as "1.5" and 2 shows as
            // "2".
            audit.Add(new AuditEntry(clock.UtcNow, "restaurant.item_added", actor.UserId, default, actor.Terminal,
                $"Cuenta {order.DailyNumber}: {quantity:0.###} x {names[productId]}").With(await OrderAuditAsync(actor, order, [(line, quantity)], null, ct)));
            // The change goes through MutateAsync with RestaurantChange.Floor.
            return;
        }, RestaurantChange.Floor, ct);

}
