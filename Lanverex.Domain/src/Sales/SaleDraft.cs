using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Sales;

/// <summary>
/// La venta en armado — un carrito persistido. Luce como venta (caja, cliente, líneas, totales) pero aún no es un documento:
/// se "cobra" (la clase hermana Ventas la convierte en venta entera e inmutable) o se deja en espera.
/// Vive mientras se cobra o se mantiene en espera; al completarse se borra: el documento que queda es la venta.
/// </summary>
public class SaleDraft : Entity
{
    private readonly List<SaleDraftLine> _lines = new();

    private SaleDraft() { }

    public SaleDraft(Guid registerId, Guid cashSessionId, Guid userId, Guid customerId, DateTime nowUtc)
    {
        RegisterId = registerId;
        CashSessionId = cashSessionId;
        UserId = userId;
        CustomerId = customerId;
        Status = DraftStatus.Active;
        CreatedUtc = UpdatedUtc = nowUtc;
    }

    public Guid RegisterId { get; private set; }
    public Guid CashSessionId { get; private set; }
    public Guid UserId { get; private set; }
    public Guid? TerminalId { get; private set; }

    /// <summary>En qué dispositivo se cobra — el registro sigue llevando la caja y el consecutivo.</summary>
    public void UseOnDevice(Guid? terminalId) => TerminalId = terminalId;
    public Guid CustomerId { get; private set; }
    public DraftStatus Status { get; private set; }
    public string? HoldLabel { get; private set; }
    public DateTime CreatedUtc { get; private set; }
    public DateTime UpdatedUtc { get; private set; }

    /// <summary>Descuento de la venta entera — se aplica sobre la suma de las líneas (antes de IVA y antes del del cupón).</summary>
    public DiscountKind TotalDiscountKind { get; private set; }
    public decimal TotalDiscountValue { get; private set; }
    public Guid? TotalDiscountAuthorizationId { get; private set; }

    public IReadOnlyCollection<SaleDraftLine> Lines => _lines;

    public Discount TotalDiscount => new(TotalDiscountKind, TotalDiscountValue);

    /// <summary>El cupón de promociones aplicado — su reparto por línea se calcula en Sales, que tiene el catálogo de promociones.</summary>
    public Guid? CouponId { get; private set; }

    public void SetCoupon(Guid? couponId, DateTime nowUtc)
    {
        CouponId = couponId;
        UpdatedUtc = nowUtc;
    }

    /// <summary>Añade un producto. Si la venta ya tiene el mismo producto a precio estándar, suma cantidad a esa línea.</summary>
    public SaleDraftLine AddProduct(Product product, decimal quantity, DateTime nowUtc) =>
        AddProduct(product, quantity, product.Price, nowUtc);

    /// <summary>
    /// Añade un producto — a otro precio si la lista de precios del cliente lo da (en ese caso no agrupa con la línea estándar,
    /// porque quien quiere la línea al precio estándar no quiere verla mutada en uno de mayoreo por haber agregado lo mismo otro día).
    /// Con <paramref name="group"/> en false no se agrupa; la agrupación respeta presentación, gramaje, precio y descuento.
    /// </summary>
    public SaleDraftLine AddProduct(Product product, decimal quantity, decimal unitPrice, DateTime nowUtc,
        ProductPresentation? presentation = null, bool group = true, bool alreadySold = false)
    {
        EnsureActive();
        // With alreadySold, the active, ingredient and variant checks are skipped, and only a
        // positive quantity is required.
        if (!alreadySold)
        {
            if (!product.IsActive) throw new DomainException("sale.product_inactive", $"{product.Name} está inactivo.");
            if (product.IsIngredient) throw new DomainException("sale.ingredient",
                $"{product.Name} es un insumo: no se vende, se descuenta con los platos.");
            if (product.Kind == ProductKind.VariantTemplate) throw new DomainException("sale.variant_required",
                $"{product.Name} tiene variantes: escanee o elija la talla y el color.");
            // Presentations take only whole, positive units: 2 boxes pass, while 1.5 boxes or 0
            // throw. Base units follow the product's own quantity rule.
            if (presentation is null) product.ValidateQuantity(quantity);
            else if (quantity <= 0 || quantity != decimal.Truncate(quantity)) throw new DomainException("sale.quantity_integer",
                "Las presentaciones se venden por unidades enteras.");
        }
        else if (quantity <= 0) throw new DomainException("sale.quantity", "La cantidad debe ser mayor que cero.");

        // Only the most recent matching line absorbs the quantity. Fractional base-unit products
        // never merge, so each weighing stays its own line. A line with any discount never merges
        // either, so new units do not pick up that discount.
        var existing = group
            ? _lines.LastOrDefault(l => l.ProductId == product.Id && (!product.AllowsFraction || presentation is not null)
                       && l.PresentationId == presentation?.Id && l.UnitPrice == unitPrice && l.DiscountKind == DiscountKind.None)
            : null;
        if (existing is not null)
        {
            existing.SetQuantity(existing.Quantity + quantity);
            Touch(nowUtc);
            return existing;
        }

        var line = new SaleDraftLine(Id, _lines.Count == 0 ? 1 : _lines.Max(l => l.Position) + 1,
            product.Id, quantity, unitPrice)
        { PresentationId = presentation?.Id, PresentationName = presentation?.Name, Factor = presentation?.Factor ?? 1m };
        _lines.Add(line);
        Touch(nowUtc);
        return line;
    }

    /// <summary>Línea nacida de un marbete de balanza — el precio ya viene calculado, la balanza pesó y calculó.</summary>
    public SaleDraftLine AddScaleTicketItem(Product product, decimal quantity, decimal unitPrice, Guid ticketId, DateTime nowUtc)
    {
        EnsureActive();
        // A scale line checks only that the product is active and the quantity is positive. It is
        // never grouped, so each ticket keeps its own line.
        if (!product.IsActive) throw new DomainException("sale.product_inactive", $"{product.Name} está inactivo.");
        if (quantity <= 0) throw new DomainException("sale.quantity", "La cantidad debe ser mayor que cero.");
        var line = new SaleDraftLine(Id, _lines.Count == 0 ? 1 : _lines.Max(l => l.Position) + 1,
            product.Id, quantity, unitPrice) { ScaleTicketId = ticketId };
        _lines.Add(line);
        Touch(nowUtc);
        return line;
    }

    public void SetQuantity(Guid lineId, decimal quantity, Product product, DateTime nowUtc)
    {
        EnsureActive();
        // This is the same quantity rule as when adding: whole units for a presentation, and the
        // product's own rule otherwise.
        if (Line(lineId).PresentationId is null) product.ValidateQuantity(quantity);
        else if (quantity <= 0 || quantity != decimal.Truncate(quantity))
            throw new DomainException("sale.quantity_integer", "Las presentaciones se venden por unidades enteras.");
        Line(lineId).SetQuantity(quantity);
        Touch(nowUtc);
    }

    public void SetPrice(Guid lineId, decimal unitPrice, Guid? authorizationId, DateTime nowUtc)
    {
        EnsureActive();
        // Zero is accepted; only a negative price is rejected.
        if (unitPrice < 0) throw new DomainException("sale.price_negative", "El precio no puede ser negativo.");
        Line(lineId).SetPrice(unitPrice, authorizationId);
        Touch(nowUtc);
    }

    public void SetLineDiscount(Guid lineId, Discount discount, Guid? authorizationId, DateTime nowUtc)
    {
        EnsureActive();
        discount.Validate();
        Line(lineId).SetDiscount(discount, authorizationId);
        Touch(nowUtc);
    }

    public void SetTotalDiscount(Discount discount, Guid? authorizationId, DateTime nowUtc)
    {
        EnsureActive();
        discount.Validate();
        TotalDiscountKind = discount.Kind;
        // The value is forced to zero when there is no discount, so a stale amount is never kept
        // behind the None kind.
        TotalDiscountValue = discount.Kind == DiscountKind.None ? 0 : discount.Value;
        TotalDiscountAuthorizationId = authorizationId;
        Touch(nowUtc);
    }

    /// <summary>Series de la línea — el producto serializado se vende serie por serie. Únicas, sin avisar repetidos: se escanean.</summary>
    public void SetSerials(Guid lineId, IReadOnlyList<string> serials, DateTime nowUtc)
    {
        EnsureActive();
        // Serials are trimmed and upper-cased before duplicates are removed, so " ab1 " and "AB1"
        // count once. Blanks are dropped and repeats disappear without an error.
        var list = serials.Select(s => s.Trim().ToUpperInvariant()).Where(s => s.Length > 0).Distinct().ToList();
        var line = Line(lineId);
        // Only distinct serials count against the quantity. A line of 2 units accepts two serials
        // and rejects three, and having fewer serials than units is allowed.
        if (list.Count > line.Quantity) throw new DomainException("sale.too_many_serials",
            "Hay más series que unidades en la línea.");
        // An empty list stores null rather than an empty string, and SerialList reads either one
        // as no serials.
        line.Serials = list.Count == 0 ? null : string.Join(',', list);
        Touch(nowUtc);
    }

    /// <summary>La lista de precios del cliente aplicada a la venta — los pagos lo releen sin volver a calcular qué trae de fábrica.</summary>
    public Guid? PriceListId { get; private set; }

    /// <summary>
    /// Vuelve a precios de lista cada línea sin autorización — un cupón de precio manda sobre ella.
    /// La lista de mayor cantidad se decide en Sales, que tiene lo que hay que comparar: el agregado por producto, no por línea.
    /// </summary>
    public void SetPriceList(Guid? priceListId, Func<SaleDraftLine, decimal> priceFor, DateTime nowUtc)
    {
        EnsureActive();
        PriceListId = priceListId;
        // Lines with a price authorization keep their manual price. Every other line gets the new
        // price in both UnitPrice and ListPrice, so the two stay equal.
        foreach (var l in _lines.Where(l => l.PriceAuthorizationId is null))
        {
            var price = priceFor(l);
            l.SetPrice(price, null);
            l.ResetListPrice(price);
        }
        Touch(nowUtc);
    }

    /// <summary>
    /// Las líneas que la escala por mayor mira: el mismo producto, unidad base, sin autorización encima.
    /// Una presentación y un marbete no entran.
    /// </summary>
    private IEnumerable<SaleDraftLine> QuantityPricedLines(Guid productId) =>
        _lines.Where(l => l.ProductId == productId && l.PresentationId is null
                          && l.ScaleTicketId is null && l.PriceAuthorizationId is null);

    /// <summary>Cuánto de este producto pide la venta entera — lo calcula Sales, el carrito de este cliente no tiene el recién agregado.</summary>
    public decimal QuantityForPricing(Guid productId) => QuantityPricedLines(productId).Sum(l => l.Quantity);

    /// <summary>El precio por cantidad del carrito entero — todas las líneas del producto suben o bajan juntas, como en PDV.</summary>
    public void ApplyQuantityPrice(Guid productId, decimal price, DateTime nowUtc)
    {
        EnsureActive();
        // Lines already at this price are skipped, and UpdatedUtc only moves when at least one
        // line changed.
        foreach (var l in QuantityPricedLines(productId).Where(l => l.UnitPrice != price))
        {
            l.SetPrice(price, null);
            l.ResetListPrice(price);
            Touch(nowUtc);
        }
    }

    /// <summary>La orden de comedor que se está cobrando y qué platos — la venta retira y liquida la orden por esos, no entera.</summary>
    public Guid? DiningOrderId { get; private set; }
    public string? DiningItemIds { get; private set; }

    /// <summary>El mesero dueño de la cuenta — la propina se anota en el recibo de caja y su participación baja de su cupo.</summary>
    public Guid? WaiterId { get; private set; }
    public string? WaiterName { get; private set; }
    /// <summary>
    /// This reads back the comma-joined Guids written by LoadDiningOrder; null gives an empty list.
    /// </summary>
    public IReadOnlyList<Guid> DiningItems => (DiningItemIds ?? "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();

    /// <summary>Precarga la venta con los platos de una orden de comedor — la cuenta vive por qué se pida, se cobra en caja.</summary>
    public void LoadDiningOrder(Guid orderId, IReadOnlyList<(Guid ItemId, Product Product, decimal Quantity, decimal UnitPrice,
        string? Note, bool Courtesy, Guid? CourtesyReasonId, string Consumption)> items, Guid waiterId, string waiterName, DateTime nowUtc)
    {
        EnsureActive();
        // This check runs before the lines are cleared, so an empty order leaves the current cart
        // untouched.
        if (items.Count == 0) throw new DomainException("order.nothing_to_bill", "No hay productos por cobrar en la cuenta.");
        // Loading an order replaces every line already in the cart instead of adding to them.
        _lines.Clear();
        foreach (var i in items)
        {
            // Count plus one is safe here because the lines were just cleared, so positions run 1
            // to n.
            var line = new SaleDraftLine(Id, _lines.Count + 1, i.Product.Id, i.Quantity, i.UnitPrice) { Note = i.Note, IsCourtesy = i.Courtesy, Consumption = i.Consumption };
            if (i.Courtesy) line.SetDiscount(new Discount(DiscountKind.Percent, 100m), i.CourtesyReasonId ?? Guid.Empty);
            _lines.Add(line);
        }
        DiningOrderId = orderId;
        DiningItemIds = string.Join(',', items.Select(i => i.ItemId));
        WaiterId = waiterId;
        WaiterName = waiterName;
        Touch(nowUtc);
    }

    /// <summary>La cotización que pasó a venta — queda liquidada al cobrar.</summary>
    public Guid? QuoteId { get; private set; }
    public void LinkQuote(Guid quoteId) => QuoteId = quoteId;

    public void RemoveLine(Guid lineId, DateTime nowUtc)
    {
        EnsureActive();
        _lines.Remove(Line(lineId));
        if (_lines.Count == 0) CouponId = null;   // el cupón se aplica sobre la venta — sin productos no hay nada que descontar
        Touch(nowUtc);
    }

    public void SetCustomer(Guid customerId, DateTime nowUtc)
    {
        CustomerId = customerId;
        CustomerPending = false;
        Touch(nowUtc);
    }

    /// <summary>
    /// Un cliente por qué preguntar — se pregunta, le resuelve la caja un empleado, y vuelve la autorización al PDV
    /// para que siga cobrando él. La marca persiste igual que el cliente: un cobro acompasado a media arranca donde quedó.
    /// </summary>
    public bool CustomerPending { get; private set; }
    public void MarkCustomerPending() => CustomerPending = true;

    /// <summary>Deja la venta en espera — libera la estación de caja; <see cref="Resume"/> la recupera, en la misma u otra.</summary>
    public void Hold(string? label, DateTime nowUtc)
    {
        EnsureActive();
        // An empty cart cannot be held.
        if (_lines.Count == 0) throw new DomainException("sale.empty", "No hay productos en la venta.");
        Status = DraftStatus.Held;
        // A blank label is stored as null; any other label is trimmed.
        HoldLabel = string.IsNullOrWhiteSpace(label) ? null : label.Trim();
        Touch(nowUtc);
    }

    public void Resume(Guid registerId, Guid cashSessionId, Guid userId, DateTime nowUtc)
    {
        // Only a held draft can resume. It is rebound to the register, cash session and user that
        // pick it up, which may differ from those that held it.
        if (Status != DraftStatus.Held) throw new DomainException("sale.not_held", "La venta no está en espera.");
        Status = DraftStatus.Active;
        RegisterId = registerId;
        CashSessionId = cashSessionId;
        UserId = userId;
        Touch(nowUtc);
    }

    public SaleDraftLine Line(Guid lineId) =>
        _lines.FirstOrDefault(l => l.Id == lineId) ?? throw new DomainException("sale.line_not_found", "La línea ya no existe.");

    private void EnsureActive()
    {
        // Every change to lines, prices, discounts and the price list goes through this check, so
        // a held draft is read-only until it is resumed.
        if (Status != DraftStatus.Active) throw new DomainException("sale.held", "La venta está en espera; recupérela para modificarla.");
    }

    private void Touch(DateTime nowUtc) => UpdatedUtc = nowUtc;
}

/// <summary>Línea de la venta en armado — mientras el documento no existe, no consume stock ni tiene valor fiscal.</summary>
public class SaleDraftLine : Entity
{
    private SaleDraftLine() { }

    internal SaleDraftLine(Guid draftId, int position, Guid productId, decimal quantity, decimal unitPrice)
    {
        DraftId = draftId;
        Position = position;
        ProductId = productId;
        Quantity = quantity;
        UnitPrice = unitPrice;
        // A new line starts with ListPrice equal to UnitPrice; only SetPrice moves them apart.
        ListPrice = unitPrice;
    }

    public Guid DraftId { get; private set; }
    public int Position { get; private set; }
    public Guid ProductId { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal UnitPrice { get; private set; }

    /// <summary>El precio de lista que correspondería — distinto del <see cref="UnitPrice"/> solo con una autorización encima.</summary>
    public decimal ListPrice { get; private set; }
    public Guid? PriceAuthorizationId { get; private set; }

    public DiscountKind DiscountKind { get; private set; }
    public decimal DiscountValue { get; private set; }
    public Guid? DiscountAuthorizationId { get; private set; }

    /// <summary>1 — la unidad base del producto. Si no, una caja o blíster — PDV multiplica por el factor.</summary>
    public decimal Factor { get; internal set; } = 1m;

    public Guid? PresentationId { get; internal set; }
    public string? PresentationName { get; internal set; }

    /// <summary>Números de serie de la línea, separados por coma — un producto serializado se vende unidad por unidad, cada una con su serie.</summary>
    public string? Serials { get; internal set; }
    public IReadOnlyList<string> SerialList => (Serials ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>El asiento de comedor que dejó la línea — la nota de al lado, el plato para mesa, la cortesía, el consumo y lo listo.</summary>
    public string? Note { get; internal set; }
    public string? Consumption { get; internal set; }
    public bool IsCourtesy { get; internal set; }

    /// <summary>El marbete que nació esta línea — se quema en la misma transacción que la venta.</summary>
    public Guid? ScaleTicketId { get; internal set; }

    public Discount Discount => new(DiscountKind, DiscountValue);

    internal void ResetListPrice(decimal price) => ListPrice = price;

    internal void SetQuantity(decimal quantity) => Quantity = quantity;

    internal void SetPrice(decimal price, Guid? authorizationId)
    {
        // ListPrice is left untouched, so a manual price keeps the list price it replaced.
        UnitPrice = price;
        PriceAuthorizationId = authorizationId;
    }

    internal void SetDiscount(Discount discount, Guid? authorizationId)
    {
        DiscountKind = discount.Kind;
        // As with the sale-wide discount, a None discount stores a zero value.
        DiscountValue = discount.Kind == DiscountKind.None ? 0 : discount.Value;
        DiscountAuthorizationId = authorizationId;
    }
}
