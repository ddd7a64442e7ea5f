/*
 * Layaway, gift card and ad-hoc stock reservation operations of the retail service. A layaway is
 * built from a register draft. Its lines are snapshotted, and their stock and serials leave the
 * register's warehouse as a LayawayReserve movement. The draft is then replaced by the layaway in
 * the same save. Payments, delivery and cancellation each load the layaway through
 * LockLayawayAsync first. Gift card money comes in through ReceiveAsync, which is handed the
 * card's Load method, and goes out as a till withdrawal when the card is cancelled. Product
 * reservations only record a promised quantity and move no stock, but DisponibleProyectadoAsync
 * subtracts them from on-hand stock.
 */
using Lanverex.Application.Accounting;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using ProductReservationRequest = Lanverex.Contracts.ProductReservationRequest;

namespace Lanverex.Application.Retail;

/// <summary>
/// Layaways (separados) and gift cards.
/// </summary>
public sealed partial class CommercialService
{
    // ────────────────────────────────────────────────────────── layaways

    /// <summary>Convert the register's working sale into a layaway: the reserved stock leaves the warehouse
    /// (serials included) and the optional first payment opens the balance.</summary>
    public async Task<Guid> ApartadoAsync(Actor actor, Guid draftId, ReserveRequest r, CancellationToken ct = default)
    {
        var draft = await host.RequireDraftAsync(actor, draftId, ct);
        // An empty draft is rejected before a layaway number is drawn from the series.
        if (draft.Lines.Count == 0) throw new AppException(AppErrorKind.Validation, "layaway.empty", "No hay productos para apartar.");
        var cliente = await RequireCustomerAsync(draft.CustomerId, ct);
        // The layaway stores the customer's id, name and document, so the final-consumer customer
        // is refused.
        if (cliente.IsFinalConsumer) throw AppException.Conflict("layaway.customer_required", "Para apartar asigne el cliente (F3).");
        var (lineas, products, _) = await host.LoadLinesAsync(draft, ct);
        // Each serial-tracked line needs exactly one scanned serial per unit; a line of quantity 3
        // with two serials fails here, before any stock moves.
        if (lineas.Any(l => products[l.ProductId].TracksSerials && l.SerialList.Count != l.Quantity))
            throw new AppException(AppErrorKind.Validation, "serial.missing", "Escanee las series de los productos que las controlan.");

        // The warehouse comes from the register and is stored on the layaway; cancellation later
        // passes it to ReversalWarehouseAsync.
        var bodega = await catalog.WarehouseForRegisterAsync(draft.RegisterId, ct);
        var codigo = await series.NextAsync(SeriesKind.Layaway, ct);
        var apartado = new Layaway(codigo, clock.UtcNow, cliente.Id, cliente.Name, cliente.DocumentNumber, r.DueOn, bodega, actor.UserId);
        // Lines are snapshotted against the new layaway's Id; delivery and cancellation re-read
        // these snapshots, because the draft is removed below.
        apartado.SetLines(await SnapshotLinesAsync(draft, apartado.Id, ct));
        var clave = apartado.Id;
        var raiz = codigo;
        var customerId = cliente.Id;

        // Reserved stock leaves the warehouse, serials included.
        var negocio = await catalog.BusinessAsync(ct);
        var seriesInfo = new SerialSaleInfo(clave, raiz, customerId, Today(negocio));
        // Quantity times factor, negated, leaves the warehouse: 2 boxes of factor 12 post a
        // movement of -24 units.
        foreach (var l in lineas)
            await host.RecordSaleStockAsync(products[l.ProductId], bodega, -l.Quantity * l.Factor, raiz, apartado.Id, actor.UserId, l.SerialList, seriesInfo, MovementType.LayawayReserve, ct);

        // Adding the layaway, removing the draft and the optional first payment stay pending until
        // the single save below, so they are committed together.
        context.Add(apartado);
        context.Remove(draft);
        // AddPayment is handed to ReceiveAsync as a callback, so the received amount is booked on
        // the layaway.
        if (r.FirstPayment is { } first)
            await ReceiveAsync(actor, first, ReceiptPurpose.LayawayPayment, customerId, apartado.Id, codigo, ct, apartado.AddPayment);
        await unitOfWork.SaveChangesAsync(ct);
        return apartado.Id;
    }

    public sealed record ReserveRequest(DateOnly? DueOn, ReceivePaymentRequest? FirstPayment);

    public async Task<IReadOnlyList<LayawayDto>> ApartadosAsync(bool incluirCerrados, CancellationToken ct = default)
    {
        var query = context.Layaways.AsNoTracking();
        if (!incluirCerrados) query = query.Where(l => l.Status == LayawayStatus.Open);
        // At most the 500 highest-numbered layaways are returned.
        var apartados = await query.OrderByDescending(l => l.Number).Take(500).ToListAsync(ct);
        // The list is typed Guid? to match the nullable DocumentId it is compared with.
        var ids = apartados.Select(l => l.Id).ToList<Guid?>();
        var recibos = await context.Receipts.AsNoTracking()
            .Where(r => ids.Contains(r.DocumentId) && r.Status == ReceiptStatus.Applied)
            .OrderBy(r => r.Number)
            .ToListAsync(ct);
        // Every kept receipt matched a layaway id, so DocumentId has a value; each list keeps
        // receipt-number order.
        var porApartado = recibos.GroupBy(r => r.DocumentId!.Value).ToDictionary(g => g.Key, g => g.Select(ToDto).ToList());
        // A layaway with no applied receipts gets an empty list rather than none.
        return apartados.Select(l => ToDto(l, porApartado.GetValueOrDefault(l.Id) ?? new List<ReceiptDto>())).ToList();
    }

    public async Task AbonarApartadoAsync(Actor actor, Guid id, ReceivePaymentRequest r, CancellationToken ct = default)
    {
        var apartado = await LockLayawayAsync(id, ct);
        await ReceiveAsync(actor, r, ReceiptPurpose.LayawayPayment, apartado.CustomerId, apartado.Id, apartado.Number, ct, apartado.AddPayment);
        await unitOfWork.SaveChangesAsync(ct);
    }

    public async Task EntregarApartadoAsync(Actor actor, Guid id, DeliverRequest r, CancellationToken ct = default)
    {
        // The reserved stock already left when the layaway was set aside — delivery only closes it.
        var apartado = await LockLayawayAsync(id, ct);
        // The total is recomputed from the snapshotted lines and passed to BalanceGuard.Enforce
        // with the amount paid, the overpayment threshold and the actor's override permission.
        // This happens before Deliver changes the layaway.
        var lineas = await SnapshotLinesAsync(apartado, null, ct);
        BalanceGuard.Enforce(Total(lineas), apartado.Paid, settings.Current.OverpaymentThreshold, BalanceGuard.HasOverridePermission(actor));
        apartado.Deliver(clock.UtcNow, actor.UserId, r.Note, r.Justification);
        await context.SaveChangesAsync(ct);
    }

    public async Task AnularApartadoAsync(Actor actor, Guid id, OverrideRequest r, CancellationToken ct = default)
    {
        var apartado = await LockLayawayAsync(id, ct);
        // Stock goes back to the warehouse that ReversalWarehouseAsync picks from the one stored
        // at reservation time.
        var bodega = await ReversalWarehouseAsync(apartado.Warehouse, ct);
        var lineas = await SnapshotLinesAsync(apartado, null, ct);
        var negocio = await catalog.BusinessAsync(ct);
        var series = new SerialSaleInfo(apartado.Id, apartado.Number, apartado.CustomerId, Today(negocio));
        // The positive quantity times factor undoes the reserve movement, using the same serials
        // and the layaway's number and Id as reference.
        foreach (var l in lineas)
        {
            var producto = await RequireProductAsync(l.ProductId, ct);
            await host.RecordSaleStockAsync(producto, bodega, l.Quantity * l.Factor, apartado.Number, apartado.Id, actor.UserId, l.SerialList, series, MovementType.Cancellation, ct);
        }
        // Cancel runs after the stock is returned and before the balance is read for settlement.
        apartado.Cancel(clock.UtcNow, actor.UserId, r.Reason);

        // Remaining balance → credit note on the ledger. Refund returns cash to the till.
        var saldo = apartado.Balance;
        // A ledger credit entry is written only when the balance is positive and no refund is
        // requested.
        if (saldo > 0 && !r.Refund)
            context.AccountEntries.Add(new AccountEntry(clock.UtcNow, AccountEntryKind.Credit, $"{CanceladoPrefijo}Apartado {apartado.Number}", saldo, apartado.CustomerId, apartado.CustomerName, apartado.CustomerDocument, apartado.RegisterId, documentId: apartado.Id, userId: actor.UserId));
        // With a balance of 50 and Refund true, 50 leaves the layaway's register as a withdrawal
        // instead of a ledger credit.
        if (r.Refund && saldo > 0)
            await ReceiptsAsync().PostCashMovementAsync(actor, apartado.RegisterId, MovementKind.WithdrawalExpense, saldo, clock.UtcNow, $"Reembolso apartado {apartado.Number}", ct);
        await context.SaveChangesAsync(ct);
    }

    // ────────────────────────────────────────────────────────── gift cards

    public async Task<IReadOnlyList<GiftCardDto>> TarjetasAsync(bool incluirInactivas, CancellationToken ct = default)
    {
        var query = context.GiftCards.AsNoTracking();
        // By default only active cards are listed, newest number first.
        if (!incluirInactivas) query = query.Where(c => c.Active);
        var tarjetas = await query.OrderByDescending(c => c.Number).ToListAsync(ct);
        // IssuedOn is a date and is turned into midnight of that day for the DTO.
        return tarjetas.Select(t => new GiftCardDto(t.Id, t.Number, t.Code, t.Balance, t.Active, t.IssuedOn.ToDateTime(TimeOnly.MinValue))).ToList();
    }

    public async Task<GiftCardDto?> BuscarTarjetaAsync(string query, CancellationToken ct = default)
    {
        // Input is trimmed and uppercased before the match: " abc12 " becomes "ABC12".
        var necesidad = query.Trim().ToUpperInvariant();
        // A blank query returns null without touching the database.
        if (necesidad.Length == 0) return null;
        var tarjeta = await context.GiftCards.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Code == necesidad || c.Number == necesidad, ct);
        return tarjeta is null ? null : new GiftCardDto(tarjeta.Id, tarjeta.Number, tarjeta.Code, tarjeta.Balance, tarjeta.Active, tarjeta.IssuedOn.ToDateTime(TimeOnly.MinValue));
    }

    /// <summary>Sell a gift card: the amount comes in as a receipt and becomes the card's starting balance.</summary>
    public async Task<Guid> VenderTarjetaAsync(Actor actor, IssueGiftCardRequest r, CancellationToken ct = default)
    {
        // A zero or negative amount is rejected before a card number is drawn.
        if (r.Amount <= 0) throw new AppException(AppErrorKind.Validation, "giftcard.amount", "El valor de la tarjeta debe ser mayor que cero.");
        var numero = await series.NextAsync(SeriesKind.GiftCard, ct);
        // The card is built before the receipt so its Id and number tag the receipt. Load is
        // passed as the callback that books the received amount.
        var tarjeta = new GiftCard(numero, clock.UtcNow, r.Amount, actor.UserId);
        await ReceiveAsync(actor, r.Payment, ReceiptPurpose.GiftCardSale, null, tarjeta.Id, numero, ct, tarjeta.Load);
        // The card is added after the receipt is recorded; one save commits both.
        context.GiftCards.Add(tarjeta);
        await context.SaveChangesAsync(ct);
        return tarjeta.Id;
    }

    /// <summary>Load more value onto an existing card (e.g. anticipo de regalo).</summary>
    public async Task CargarTarjetaAsync(Actor actor, Guid id, IssueGiftCardRequest r, CancellationToken ct = default)
    {
        // Top-ups follow the same rule: zero or negative amounts are refused.
        if (r.Amount <= 0) throw new AppException(AppErrorKind.Validation, "giftcard.amount", "El valor debe ser mayor que cero.");
        var tarjeta = await RequireGiftCardAsync(id, ct);
        await ReceiveAsync(actor, r.Payment, ReceiptPurpose.GiftCardSale, null, tarjeta.Id, tarjeta.Number, ct, tarjeta.Load);
        await context.SaveChangesAsync(ct);
    }

    public async Task CambiarEstadoTarjetaAsync(Guid id, bool activa, CancellationToken ct = default)
    {
        var tarjeta = await RequireGiftCardAsync(id, ct);
        // Deactivated cards drop out of the default TarjetasAsync list.
        tarjeta.SetActive(activa);
        await context.SaveChangesAsync(ct);
    }

    /// <summary>Cancel a card: the remaining balance is paid out of the till and the card closed.</summary>
    public async Task AnularTarjetaAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        var tarjeta = await RequireGiftCardAsync(id, ct);
        // The balance is read before Cancel. A positive balance is paid out as a withdrawal; a
        // zero balance only closes the card.
        var valor = tarjeta.Balance;
        if (valor > 0)
            await ReceiptsAsync().PostCashMovementAsync(actor, 0, MovementKind.WithdrawalExpense, valor, clock.UtcNow, $"Anulación tarjeta de regalo {tarjeta.Number}", ct);
        tarjeta.Cancel(clock.UtcNow);
        await context.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The query is tracked, so callers' changes to the card are written by their SaveChangesAsync.
    /// </summary>
    private async Task<GiftCard> RequireGiftCardAsync(Guid id, CancellationToken ct) =>
        await context.GiftCards.FirstOrDefaultAsync(c => c.Id == id, ct)
        ?? throw AppException.NotFound("giftcard.not_found", "Tarjeta de regalo no encontrada.");

    // ────────────────────────────────────────────────────── stock reservations

    /// <summary>Current reservations (Active by default), earliest need date first.</summary>
    public async Task<IReadOnlyList<ProductReservationDto>> ReservasAsync(bool incluirInactivas, CancellationToken ct = default)
    {
        var query = context.ProductReservations.AsNoTracking();
        if (!incluirInactivas) query = query.Where(r => r.Status == ReservationStatus.Active);
        // Ordering on NeedDate == null puts dated reservations first, earliest date first, and
        // undated ones last. Ties are broken by number.
        var reservas = await query.OrderBy(r => r.NeedDate == null).ThenBy(r => r.NeedDate).ThenBy(r => r.Number).ToListAsync(ct);
        var productIds = reservas.Select(r => r.ProductId).Distinct().ToList();
        var productos = await context.Products.AsNoTracking().Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);
        return reservas.Select(r => ToDto(r, productos.GetValueOrDefault(r.ProductId))).ToList();
    }

    /// <summary>Ad-hoc reservation: stock is <i>promised</i> for a product (optionally for a customer)
    /// until the client buys, delivers or cancels.</summary>
    public async Task<ProductReservationDto> ApartadoProductoAsync(Actor actor, ProductReservationRequest r, CancellationToken ct = default)
    {
        // A quantity of zero or less is refused before any lookup.
        if (r.Quantity <= 0) throw new AppException(AppErrorKind.Validation, "reservation.quantity", "Indique una cantidad.");
        var producto = await RequireProductAsync(r.ProductId, ct);
        var bodega = await ReservarDesdeAsync(r.Warehouse, ct);
        var cliente = r.CustomerId is { } clienteId ? await RequireCustomerAsync(clienteId, ct) : null;
        // Only the reservation record is written; on-hand stock stays unchanged until the
        // reservation is consumed elsewhere.
        var reserva = new ProductReservation(await series.NextAsync(SeriesKind.Reservation, ct), clock.UtcNow, producto.Id, r.Quantity, bodega, r.Note, actor.UserId, r.NeedDate, cliente?.Id, cliente?.Name);
        context.ProductReservations.Add(reserva);
        await context.SaveChangesAsync(ct);
        return ToDto(reserva, producto);
    }

    /// <summary>Projected stock once outstanding reservations and customer orders (Nota de Pedido, documento
    /// «Reservado») leave — never negative.</summary>
    public async Task<decimal> DisponibleProyectadoAsync(Guid productId, Guid? warehouse, CancellationToken ct = default)
    {
        var producto = await RequireProductAsync(productId, ct);
        // Active reservations are summed for this product and warehouse; the nullable sum turns an
        // empty set into 0.
        var reservado = await context.ProductReservations.AsNoTracking()
            .Where(r => r.ProductId == productId && r.Warehouse == warehouse && r.Status == ReservationStatus.Active)
            .SumAsync(r => (decimal?)r.Quantity, ct) ?? 0m;
        var pedidos = 0m;
        var prometido = 0m;
        // Customer orders and open till drafts are counted only for products that track inventory.
        if (producto.TrackInventory)
        {
            var comprometido = await StockReservation.OnOrderChartAsync(context.Documents, productId, warehouse, null, (Guid?)null, ct);
            pedidos = comprometido.Pedidos;
            prometido = comprometido.Prometido;
            // Drafts still open at the registers add their own pending and promised quantities for
            // this product and warehouse.
            var caja = StockReservation.OnOrderAtTill(await context.Drafts.ToListAsync(ct), productId, warehouse);
            pedidos += caja.Pedidos;
            prometido += caja.Prometido;
        }
        // Example: 10 on hand, 3 reserved and 9 on order gives -2, which is returned as 0.
        var proyectado = producto.OnHand - reservado - pedidos;
        return proyectado < 0m ? 0m : proyectado;
    }

    /// <summary>Whether a reservation exists already for this product/customer (to warn on duplicates).</summary>
    public async Task<bool> ExisteReservaActivaAsync(Guid productId, Guid? customerId, CancellationToken ct = default)
    {
        var consulta = context.ProductReservations.Where(r => r.ProductId == productId && r.Status == ReservationStatus.Active);
        // Without a customer, any active reservation of the product counts as a match.
        if (customerId is { } cliente) consulta = consulta.Where(r => r.CustomerId == cliente);
        var encontrada = await consulta.AnyAsync(ct);
        return encontrada;
    }
}
