using Lanverex.Domain.Common;

namespace Lanverex.Domain.Restaurant;

/// <summary>La cuenta de una mesa o de un cliente. No existe en contabilidad: al cobrarse se convierte en una venta normal.</summary>
public class DiningOrder : Entity
{
    private readonly List<DiningOrderItem> _items = [];

    private DiningOrder() { WaiterName = string.Empty; }

    public DiningOrder(DiningOrderKind kind, int dailyNumber, Guid? tableId, string? tabName, int guests, Guid waiterId, string waiterName, DateTime nowUtc)
    {
        if (kind == DiningOrderKind.Table && tableId is null) throw new DomainException("order.table", "Elija la mesa.");
        if (kind != DiningOrderKind.Table && string.IsNullOrWhiteSpace(tabName))
            throw new DomainException("order.tab_name", "Indique a nombre de quién es la cuenta.");
        // Only takeout and delivery start with a delivery status. Table and tab orders keep it
        // null.
        if (kind is DiningOrderKind.Takeout or DiningOrderKind.Delivery)
            DeliveryStatus = Restaurant.DeliveryStatus.Pending;

        Kind = kind;
        DailyNumber = dailyNumber;
        TableIds = tableId?.ToString();
        // Tab names are trimmed and upper-cased. A blank name is stored as null.
        TabName = string.IsNullOrWhiteSpace(tabName) ? null : tabName.Trim().ToUpperInvariant();
        SetGuests(guests);
        WaiterId = waiterId;
        WaiterName = waiterName;
        OpenedUtc = UpdatedUtc = nowUtc;
        Status = DiningOrderStatus.Open;
    }

    public DiningOrderKind Kind { get; private set; }
    public int DailyNumber { get; private set; }
    /// <summary>Mesas que ocupa. La primera es la principal.</summary>
    public string? TableIds { get; private set; }
    public string? TabName { get; private set; }
    public int Guests { get; private set; }
    public Guid WaiterId { get; private set; }
    public string WaiterName { get; private set; }
    public DiningOrderStatus Status { get; private set; }
    public DateTime OpenedUtc { get; private set; }
    public DateTime UpdatedUtc { get; private set; }
    public DateTime? BillRequestedUtc { get; private set; }
    public DateTime? ClosedUtc { get; private set; }
    /// <summary>Última vez que se imprimió como pre-cuenta, y por qué total.</summary>
    public DateTime? LastPreBillUtc { get; private set; }
    public decimal? PreBillTotal { get; private set; }
    /// <summary>Indicaciones para la cuenta entera ("sin picante en toda la orden", "para llevarse a la casa").</summary>
    public string? Notes { get; private set; }
    /// <summary>Cuando es "No todo a la vez": los platos que llevan entrada y plato principal se mandan por turnos.</summary>
    public bool StaggerCourses { get; private set; }
    public int Rounds { get; private set; }

    public IReadOnlyCollection<DiningOrderItem> Items => _items;
    /// <summary>
    /// The Tables list is parsed from the comma-separated TableIds on every read. A null or empty
    /// value gives an empty list, and Guid.Parse throws on any malformed entry.
    /// </summary>
    public IReadOnlyList<Guid> Tables => (TableIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();
    public Guid? MainTableId => Tables.Count > 0 ? Tables[0] : null;
    /// <summary>
    /// Edits are still allowed while the bill is requested, because that status counts as open.
    /// </summary>
    public bool IsOpen => Status is DiningOrderStatus.Open or DiningOrderStatus.BillRequested;

    /// <summary>Lo que se cobraría si la cierran ahora: sin anulados y sin nada ya cobrado.</summary>
    public IEnumerable<DiningOrderItem> Billable => _items.Where(i => i.Status != OrderItemStatus.Voided && i.PaidSaleId is null);
    public decimal Total => Billable.Sum(i => i.Total);

    public void SetGuests(int guests)
    {
        // The guest count must be between 1 and 200 inclusive.
        if (guests is < 1 or > 200) throw new DomainException("order.guests", "Indique el número de comensales.");
        Guests = guests;
    }

    /// <summary>
    /// The total is a snapshot taken at printing time. Later changes do not update it, so it can be
    /// compared with Total.
    /// </summary>
    public void MarkPreBill(DateTime nowUtc) { LastPreBillUtc = nowUtc; PreBillTotal = Total; }

    public void SetNotes(string? notes)
        => Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();

    /// <summary>Cliente de la cuenta: a nombre de quién se emite la factura.</summary>
    public Guid? CustomerId { get; private set; }
    /// <summary>Lista de precios que rige los platos.</summary>
    public Guid? PriceListId { get; private set; }

    public void SetCustomer(Guid? customerId, DateTime nowUtc)
    {
        CustomerId = customerId;
        Touch(nowUtc);
    }

    public void SetPriceList(Guid? priceListId, Func<DiningOrderItem, decimal?> priceFor, DateTime nowUtc)
    {
        PriceListId = priceListId;
        // Recalcula lo que no está cobrado ni es cortesía.
        foreach (var item in Billable.Where(i => !i.IsCourtesy).ToList())
        {
            var nuevo = priceFor(item);
            // A null or negative price from priceFor leaves the current price in place. Accepted
            // prices are rounded to 2 decimals.
            if (nuevo is >= 0) item.UnitPrice = decimal.Round(nuevo.Value, 2);
        }
        Touch(nowUtc);
    }

    /// <summary>Según el local: si los platos que llevan entrada y plato principal se mandan por turnos.</summary>
    public void SetStagger(bool stagger) => StaggerCourses = stagger;

    public void AssignWaiter(Guid waiterId, string waiterName, DateTime nowUtc)
    {
        WaiterId = waiterId;
        WaiterName = waiterName;
        Touch(nowUtc);
    }

    /// <summary>
    /// Agrega (o ajusta) solo en la cuenta: no toca cocina. Los iguales pendientes se acumulan; lo ya
    /// pedido a cocina siempre queda como línea aparte.
    /// </summary>
    public DiningOrderItem AddItem(Guid productId, string productName, decimal quantity, decimal unitPrice,
        string? modifiers, string? modifierIds, string? note, Course course, Guid? stationId, Guid addedBy, DateTime nowUtc, bool group = true)
    {
        EnsureOpen();
        if (quantity <= 0) throw new DomainException("order.quantity", "La cantidad debe ser mayor que cero.");

        // Agrupar solo si es el mismo producto, mismo precio, mismo curso y sobre todo seguir sin un
        // solo modificador cargado: si ya entró con uno, reutilizar la línea mezclaría configuraciones distintas.
        // Solo los pendientes (o que siguen sin pedir): los pedidos a cocina se quedan como línea aparte — mudar
        // su cantidad re-imprimiría el ticket entero y falsearía el registro de qué se había pedido y cuándo.
        var merged = group && string.IsNullOrWhiteSpace(modifierIds) && string.IsNullOrWhiteSpace(note)
            ? _items.LastOrDefault(i => i.ProductId == productId && i.Status == OrderItemStatus.Pending
                && i.PaidSaleId is null && !i.IsCourtesy && i.ModifierIds is null && i.Note is null
                && i.UnitPrice == unitPrice && i.Course == course && i.StationId == stationId)
            : null;

        if (merged is not null)
        {
            merged.Quantity += quantity;
            // Adding quantity to a merged line reopens a bill-requested order, the same as adding
            // a new line does.
            if (Status == DiningOrderStatus.BillRequested) Status = DiningOrderStatus.Open;
            Touch(nowUtc);
            return merged;
        }

        var item = new DiningOrderItem(Id, productId, productName, quantity, unitPrice, modifiers, modifierIds, note, course, stationId, addedBy, nowUtc);
        _items.Add(item);
        // Agregar algo durante "Pidiendo cuenta" la reabre: la mesa quiere seguir consumiendo.
        if (Status == DiningOrderStatus.BillRequested) Status = DiningOrderStatus.Open;
        Touch(nowUtc);
        return item;
    }

    public void UpdatePending(Guid itemId, decimal quantity, string? note, DateTime nowUtc)
    {
        var item = Item(itemId);
        if (item.Status is not (OrderItemStatus.Pending or OrderItemStatus.Held))
            throw new DomainException("order.item_sent", "El ítem ya está en cocina: anúlelo con motivo y vuelva a pedirlo.");
        if (quantity <= 0) throw new DomainException("order.quantity", "La cantidad debe ser mayor que cero.");
        item.Quantity = quantity;
        item.Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        Touch(nowUtc);
    }

    public void RemovePending(Guid itemId, DateTime nowUtc)
    {
        var item = Item(itemId);
        if (item.Status is not (OrderItemStatus.Pending or OrderItemStatus.Held))
            throw new DomainException("order.item_sent", "El ítem ya está en cocina: anúlelo con motivo.");
        // Only unsent lines are physically removed. Sent lines must be voided so the kitchen
        // record stays intact.
        _items.Remove(item);
        Touch(nowUtc);
    }

    /// <summary>
    /// Manda a cocina lo pendiente y acuña la ronda. Si la cuenta es por turnos, lo de un curso posterior
    /// al que corresponde queda en espera para MarchNextCourse.
    /// Devuelve qué se acaba de enviar para imprimir la comanda correspondiente.
    /// </summary>
    public IReadOnlyList<DiningOrderItem> SendPending(DateTime nowUtc)
    {
        EnsureOpen();
        var pendientes = _items.Where(i => i.Status == OrderItemStatus.Pending).ToList();
        if (pendientes.Count == 0) return [];

        // Staged sending relies on the ordering of Course values: a higher value goes out later,
        // and Course.None is ignored. Held items count here too, so the first course can be one
        // that was already held back.
        var entrante = _items.Where(i => i.Status is OrderItemStatus.Pending or OrderItemStatus.Held && i.Course != Course.None).ToList();
        var inicio = entrante.Count == 0 ? Course.None : entrante.Min(i => i.Course);
        // Once any course is in the kitchen, the limit becomes the highest course sent so far.
        // Later pending items are held against that limit rather than against the first course.
        var yaEnCurso = _items.Any(i => i.Status is OrderItemStatus.Sent or OrderItemStatus.Ready && i.Course != Course.None);

        // The round number goes up once per call. Every item sent by this call shares it, so the
        // kitchen gets one ticket per round.
        Rounds++;
        var enviados = new List<DiningOrderItem>();
        foreach (var item in pendientes)
        {
            // Sin turnos no distinguimos cursos: todo sale en esta ronda.
            var pasaMasTarde = StaggerCourses && item.Course != Course.None
                && (yaEnCurso
                    ? item.Course > _items.Where(i => i.Status is OrderItemStatus.Sent or OrderItemStatus.Ready && i.Course != Course.None).Max(i => i.Course)
                    : item.Course > inicio);
            if (pasaMasTarde)
            {
                item.Status = OrderItemStatus.Held;
                continue;
            }
            item.MarkSent(Rounds, nowUtc);
            enviados.Add(item);
        }
        Touch(nowUtc);
        return enviados;
    }

    /// <summary>
    /// Manda a cocina, en una ronda propia, solo los ítems indicados que siguen pendientes o en espera y sin
    /// cobrar — cada ronda es una comanda aparte. Los demás se quedan como están.
    /// </summary>
    public IReadOnlyList<DiningOrderItem> SendForBilling(IReadOnlyCollection<Guid> itemIds, DateTime nowUtc)
    {
        EnsureOpen();
        // Only the given items that are unpaid and Pending or Held are sent. They go out in a
        // round of their own, and other pending items are left untouched.
        var saliendo = _items.Where(i => itemIds.Contains(i.Id) && i.PaidSaleId is null && i.Status is OrderItemStatus.Pending or OrderItemStatus.Held).ToList();
        if (saliendo.Count == 0) return [];
        Rounds++;
        foreach (var item in saliendo) item.MarkSent(Rounds, nowUtc);
        Touch(nowUtc);
        return saliendo;
    }

    /// <summary>Marcha el curso pendiente más temprano. Error de negocio si ya no queda nada en espera.</summary>
    public IReadOnlyList<DiningOrderItem> MarchNextCourse(DateTime nowUtc)
    {
        EnsureOpen();
        var enEspera = _items.Where(i => i.Status == OrderItemStatus.Held).ToList();
        if (enEspera.Count == 0) throw new DomainException("order.nothing_held", "No hay platos en espera para marchar.");
        // One call sends only the earliest held course. Each call uses a new round.
        var course = enEspera.Min(i => i.Course);
        Rounds++;
        var marchando = enEspera.Where(i => i.Course == course).ToList();
        foreach (var item in marchando) item.MarkSent(Rounds, nowUtc);
        Touch(nowUtc);
        return marchando;
    }

    /// <summary>Retorna true si el ítem ya estaba en cocina: la comanda anterior quedó desfasada y se reimprime.</summary>
    public bool VoidItem(Guid itemId, string reason, Guid voidedBy, DateTime nowUtc)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new DomainException("order.void_reason", "Indique el motivo de la anulación.");
        var item = Item(itemId);
        if (item.PaidSaleId is not null) throw new DomainException("order.item_paid", "El ítem ya se cobró: haga una devolución.");
        // Voiding an item twice returns false, so no kitchen reprint is triggered.
        if (item.Status == OrderItemStatus.Voided) return false;
        // This is checked before the status is overwritten, because afterwards the item is Voided
        // whatever its earlier state.
        var yaEnCocina = item.Status is OrderItemStatus.Sent or OrderItemStatus.Ready;
        item.Status = OrderItemStatus.Voided;
        item.VoidReason = reason.Trim();
        item.VoidedBy = voidedBy;
        item.VoidedUtc = nowUtc;
        Touch(nowUtc);
        return yaEnCocina;
    }

    /// <summary>null la quita. Con motivo, queda registrado quién la autorizó.</summary>
    public void SetCourtesy(Guid itemId, string? reason, Guid? authorizedBy, DateTime nowUtc)
    {
        var item = Item(itemId);
        if (item.PaidSaleId is not null || item.Status == OrderItemStatus.Voided)
            throw new DomainException("order.item_closed", "El ítem ya está cobrado o anulado.");
        // A null reason removes the courtesy. A blank reason is rejected, so an empty string
        // cannot clear it.
        if (reason is null)
        {
            item.CourtesyReason = null;
            item.CourtesyAuthorizedBy = null;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(reason)) throw new DomainException("order.courtesy_reason", "Indique el motivo de la cortesía.");
            item.CourtesyReason = reason.Trim();
            item.CourtesyAuthorizedBy = authorizedBy;
        }
        Touch(nowUtc);
    }

    /// <summary>Cambia el precio de un ítem todavía no cobrado ni cortesía.</summary>
    public void SetItemPrice(Guid itemId, decimal unitPrice, DateTime nowUtc)
    {
        var item = Item(itemId);
        if (item.PaidSaleId is not null || item.Status == OrderItemStatus.Voided)
            throw new DomainException("order.item_closed", "El ítem ya está cobrado o anulado.");
        if (item.IsCourtesy) throw new DomainException("order.item_courtesy", "Es una cortesía: quite la cortesía para cambiarle el precio.");
        if (unitPrice < 0) throw new DomainException("order.item_price", "El precio no puede ser negativo.");
        item.UnitPrice = decimal.Round(unitPrice, 2);
        Touch(nowUtc);
    }

    /// <summary>Desdobla unidades de un ítem para cobrarlas por aparte (o trasladarlas a otra mesa).</summary>
    public DiningOrderItem SplitItem(Guid itemId, decimal quantity, DateTime nowUtc)
    {
        var item = Item(itemId);
        if (item.PaidSaleId is not null || item.Status == OrderItemStatus.Voided)
            throw new DomainException("order.item_closed", "El ítem ya está cobrado o anulado.");
        // The split amount must be strictly between zero and the line's quantity, so both lines
        // keep a positive quantity. Example: splitting 1 from 3 leaves 2 on the original and 1 on
        // the new line.
        if (quantity <= 0 || quantity >= item.Quantity)
            throw new DomainException("order.split_quantity", "Indique cuántas unidades separar (menos que el total).");
        var nuevo = item.CloneWith(quantity);
        item.Quantity -= quantity;
        _items.Add(nuevo);
        Touch(nowUtc);
        return nuevo;
    }

    /// <summary>Saca ítems para mandarlos a otra cuenta. Quedan sin dueño hasta que los reciban.</summary>
    public IReadOnlyList<DiningOrderItem> DetachItems(IReadOnlyCollection<Guid> itemIds, DateTime nowUtc)
    {
        // Every id is resolved and checked before anything is removed. An unknown id or a paid or
        // voided item throws and leaves the order unchanged.
        var items = itemIds.Select(Item).ToList();
        if (items.Any(i => i.PaidSaleId is not null || i.Status == OrderItemStatus.Voided))
            throw new DomainException("order.item_closed", "Solo se trasladan ítems sin cobrar.");
        foreach (var item in items) _items.Remove(item);
        Touch(nowUtc);
        return items;
    }

    public void AttachItems(IEnumerable<DiningOrderItem> items, DateTime nowUtc)
    {
        EnsureOpen();
        foreach (var item in items)
        {
            // The item takes this order's Id before it joins the list.
            item.MoveTo(Id);
            _items.Add(item);
        }
        Touch(nowUtc);
    }

    public void AddTable(Guid tableId, DateTime nowUtc)
    {
        EnsureOpen();
        // Adding a table that is already joined does nothing.
        if (Tables.Contains(tableId)) return;
        TableIds = string.Join(',', Tables.Append(tableId));
        Touch(nowUtc);
    }

    public void RemoveTable(Guid tableId, DateTime nowUtc)
    {
        var mesas = Tables.ToList();
        // Neither the main table nor an order's only table can be removed. An id that is not in
        // the list leaves the list unchanged, but UpdatedUtc is still touched.
        if (mesas.Count <= 1 || mesas[0] == tableId)
            throw new DomainException("order.main_table", "No se puede separar la mesa principal de la cuenta.");
        mesas.Remove(tableId);
        TableIds = string.Join(',', mesas);
        Touch(nowUtc);
    }

    /// <summary>Cambia la mesa principal de la cuenta, con los pedidos enteros. Una cuenta de barra pasa a ser de mesa.</summary>
    public void MoveToTable(Guid tableId, DateTime nowUtc)
    {
        EnsureOpen();
        // Takeaway orders cannot move to a table. A tab that moves becomes a table order.
        if (IsTakeaway) throw new DomainException("order.takeaway_table", "Un pedido para llevar o a domicilio no se pasa a una mesa.");
        if (Kind == DiningOrderKind.Tab) Kind = DiningOrderKind.Table;
        // The new table goes first and the old main table is dropped. The other joined tables keep
        // their order, and the new table is not repeated among them. Example: A,B,C moved to B
        // gives B,C; moved to D it gives D,B,C.
        TableIds = string.Join(',', new[] { tableId }.Concat(Tables.Skip(1).Where(t => t != tableId)));
        Touch(nowUtc);
    }

    public void RequestBill(DateTime nowUtc)
    {
        EnsureOpen();
        if (!Billable.Any()) throw new DomainException("order.empty", "La cuenta no tiene productos.");
        Status = DiningOrderStatus.BillRequested;
        BillRequestedUtc = nowUtc;
        Touch(nowUtc);
    }

    /// <summary>Marca los ítems como cobrados por esta venta. Cierra la cuenta si queda todo pagado.</summary>
    public bool MarkPaid(IReadOnlyCollection<Guid> itemIds, Guid saleId, DateTime nowUtc)
    {
        // The order closes only once nothing billable is left. Voided lines do not keep it open.
        // Returns true only on the call that closes it.
        foreach (var id in itemIds) Item(id).PaidSaleId = saleId;
        Touch(nowUtc);
        if (Billable.Any()) return false;
        Status = DiningOrderStatus.Closed;
        ClosedUtc = nowUtc;
        return true;
    }

    /// <summary>Para llevar y a domicilio comparten circuito; lo que los separa se lee del tipo.</summary>
    public bool IsTakeaway => Kind is DiningOrderKind.Takeout or DiningOrderKind.Delivery;
    public string? Phone { get; private set; }
    public string? Address { get; private set; }
    public string? AddressReference { get; private set; }
    public DateTime? PromisedUtc { get; private set; }

    // ---- solo domicilio ----
    public DeliveryStatus? DeliveryStatus { get; private set; }
    public string? Courier { get; private set; }
    public DateTime? DispatchedUtc { get; private set; }
    public DateTime? DeliveredUtc { get; private set; }

    /// <summary>Teléfono, dirección, referencia y a qué hora lo quiere.</summary>
    public void SetDelivery(string? phone, string? address, string? reference, DateTime? promisedUtc, DateTime nowUtc)
    {
        if (!IsTakeaway) throw new DomainException("order.not_takeaway", "Solo los pedidos para llevar o a domicilio llevan datos de entrega.");
        // Phone and address are required only for delivery. Takeout may leave both empty.
        if (Kind == DiningOrderKind.Delivery && string.IsNullOrWhiteSpace(phone))
            throw new DomainException("delivery.phone", "Indique el teléfono del cliente.");
        if (Kind == DiningOrderKind.Delivery && string.IsNullOrWhiteSpace(address))
            throw new DomainException("delivery.address", "Indique la dirección de entrega.");
        Phone = Clean(phone);
        Address = Clean(address)?.ToUpperInvariant();
        AddressReference = Clean(reference);
        PromisedUtc = promisedUtc;
        Touch(nowUtc);
    }

    /// <summary>Sale a casa del cliente. Sin repartidor: ir a recoger (para-llevar).</summary>
    public void Dispatch(string? courier, DateTime nowUtc)
    {
        EnsureDeliveryActive();
        // A courier is required only for delivery. For takeout a blank courier is stored as null.
        if (Kind == DiningOrderKind.Delivery && string.IsNullOrWhiteSpace(courier))
            throw new DomainException("delivery.courier", "Indique quién lleva el domicilio.");
        Courier = Clean(courier)?.ToUpperInvariant();
        DeliveryStatus = Restaurant.DeliveryStatus.Dispatched;
        DispatchedUtc = nowUtc;
        Touch(nowUtc);
    }

    public void MarkDelivered(DateTime nowUtc)
    {
        EnsureDeliveryActive();
        DeliveryStatus = Restaurant.DeliveryStatus.Delivered;
        // Marking an order delivered without dispatching it records the delivery time as the
        // dispatch time too.
        DispatchedUtc ??= nowUtc;
        DeliveredUtc = nowUtc;
        Touch(nowUtc);
    }

    /// <summary>Sigue vivo en el tablero aunque la cuenta ya no esté abierta: falta entregar o cobrar.</summary>
    public bool IsDeliveryPending
        => IsTakeaway && Status != DiningOrderStatus.Cancelled
           && (IsOpen || DeliveryStatus is Restaurant.DeliveryStatus.Pending or Restaurant.DeliveryStatus.Dispatched);

    private void EnsureDeliveryActive()
    {
        if (!IsTakeaway) throw new DomainException("order.not_takeaway", "La cuenta no es para llevar ni a domicilio.");
        if (DeliveryStatus is Restaurant.DeliveryStatus.Delivered or Restaurant.DeliveryStatus.Cancelled)
            throw new DomainException("delivery.closed", "El pedido ya se entregó o se canceló.");
    }

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public void Cancel(DateTime nowUtc)
    {
        if (_items.Any(i => i.PaidSaleId is not null)) throw new DomainException("order.has_payments", "La cuenta tiene cobros: ciérrela cobrando lo pendiente.");
        // Held, Sent and Ready items all block cancellation. Only Pending and Voided lines may
        // remain.
        if (Billable.Any(i => i.Status != OrderItemStatus.Pending))
            throw new DomainException("order.has_items", "La cuenta tiene productos en cocina: anúlelos con motivo antes de cerrarla.");
        // Pending lines are discarded, while voided lines stay on the order.
        _items.RemoveAll(i => i.Status == OrderItemStatus.Pending);
        Status = DiningOrderStatus.Cancelled;
        if (IsTakeaway) DeliveryStatus = Restaurant.DeliveryStatus.Cancelled;
        ClosedUtc = nowUtc;
        Touch(nowUtc);
    }

    public DiningOrderItem Item(Guid itemId)
        => _items.FirstOrDefault(i => i.Id == itemId)
           ?? throw new DomainException("order.item_not_found", "El ítem ya no existe en la cuenta.");

    private void EnsureOpen()
    {
        if (!IsOpen) throw new DomainException("order.closed", "La cuenta ya está cerrada.");
    }

    private void Touch(DateTime nowUtc) => UpdatedUtc = nowUtc;
}
