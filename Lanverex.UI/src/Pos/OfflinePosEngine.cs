/*
 * Runs the point-of-sale and catalog contracts against a catalog snapshot read from local disk.
 * Each operator's sale lives in memory under the signed-in user id. Add, update and remove calls
 * check the request against the snapshot product, and every view of the sale is recomputed by
 * ToDto through SaleCalculator. Checkout saves lines and payments through OfflineSync, turns the
 * saved record into a SaleDto kept in _sales for printing, and then resets the cart. Line
 * removals, quantity reductions and cancellations write audit entries through the same sync
 * object, and every server-only operation throws the ApiException built by NeedsServer.
 */
using Lanverex.Contracts;
using Lanverex.Domain.Common;
using Lanverex.Domain.Sales;
using Lanverex.Reporting;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pos;

/// <summary>
/// El motor de la venta cuando no hay servidor. Vende con el catálogo guardado en disco y hace la
/// misma cuenta que el backend (el mismo SaleCalculator), así que el total y el IVA salen iguales.
/// Los cobros se guardan en la cola local y se suben cuando vuelve la conexión. Lo que depende del
/// servidor responde que hace falta la conexión.
/// </summary>
public sealed class OfflinePosEngine : IPosClient, ICatalogClient
{
    /// <summary>El id del turno con el que se vende sin conexión.</summary>
    public static readonly Guid OfflineSessionId = Guid.Parse("5c0ffe1e-0000-4000-8000-000000000001");

    /// <summary>
    /// _openedUtc is taken here, so the offline shift shows the time this engine was created as its
    /// opening time, not the time of the first sale.
    /// </summary>
    public OfflinePosEngine(IOfflineStore store, OfflineSync sync, ClientSession session)
    {
        _store = store;
        _sync = sync;
        _session = session;
        _openedUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Quantity and UnitPrice are plain mutable fields so UpdateLineAsync and the grouping in
    /// AddItemAsync change the line in place. Id is a fresh Guid per line, not the product id, so
    /// the same product can sit in several lines and each can be edited or removed on its own.
    /// </summary>
    private sealed class Line(Guid id, OfflineProductDto product, decimal quantity, decimal unitPrice)
    {
        public Guid Id { get; } = id;
        public OfflineProductDto Product { get; } = product;
        public decimal Quantity = quantity;
        public decimal UnitPrice = unitPrice;
    }

    /// <summary>
    /// Holds one operator's sale in progress. After checkout or cancellation, Reset gives it a new
    /// Id and a new OperationKey, so the next sale never carries the key of one already saved.
    /// </summary>
    private sealed class Cart
    {
        public List<Line> Lines = [];
        public Guid Id { get; private set; } = Guid.NewGuid();
        /// <summary>Etiqueta única de esta venta frente a los posibles reintentos de guardado.</summary>
        public Guid OperationKey { get; set; } = Guid.NewGuid();
        /// <summary>El borrador del servidor del que salió esta venta, si salió de uno.</summary>
        public Guid? DraftId;
        /// <summary>
        /// Stays at DateTime.MinValue until the first add, update or remove, and Reset does not
        /// touch it, so a new sale shows the time of the previous one's last change.
        /// </summary>
        public DateTime UpdatedUtc;

        /// <summary>
        /// Clears the list in place, so any caller still holding cart.Lines sees it empty
        /// afterwards. CheckoutAsync relies on ToSale having already copied the lines before this
        /// runs.
        /// </summary>
        public void Reset()
        {
            Lines.Clear();
            Id = Guid.NewGuid();
            OperationKey = Guid.NewGuid();
            DraftId = null;
        }
    }

    /// <summary>
    /// The disk source of both the catalog snapshot and the queue of sales still waiting to upload.
    /// </summary>
    private readonly IOfflineStore _store;
    /// <summary>La cola local de ventas y de auditoría.</summary>
    private readonly OfflineSync _sync;
    /// <summary>
    /// Supplies the current user id, which keys the carts, and the cashier name written on sales
    /// and audit entries.
    /// </summary>
    private readonly ClientSession _session;
    /// <summary>La hora de apertura que muestra el turno sin conexión.</summary>
    private readonly DateTime _openedUtc;
    /// <summary>La venta en curso de cada operador de este equipo.</summary>
    private readonly Dictionary<Guid, Cart> _carts = [];
    /// <summary>
    /// Null until the first SnapshotAsync call and again after Reload, which makes the next
    /// operation read the disk again.
    /// </summary>
    private OfflineSnapshotDto? _snapshot;
    /// <summary>
    /// The sales this engine can show or print, keyed by sale id. CheckoutAsync and
    /// OfflineSalesAsync fill it, and GetSaleAsync reads only from it.
    /// </summary>
    private readonly Dictionary<Guid, SaleDto> _sales = [];

    /// <summary>
    /// Built again on every access from the current CountryFormat, rounding to the legal decimals
    /// with midpoints away from zero and applying the cash increment. Calculate uses it, and so
    /// does UpdateLineAsync for typed prices.
    /// </summary>
    private static RoundingPolicy Rounding => new(CountryFormat.Legal.Decimals,
        MidpointRounding.AwayFromZero, CountryFormat.Current.CashIncrement);

    /// <summary>Lo que no se puede hacer sin conexión, con un mensaje que dice qué sí se puede.</summary>
    public static ApiException NeedsServer(string what) => new(0, "offline.unsupported",
        $"{what} requiere conexión con el servidor. Sin conexión se vende en efectivo, tarjeta o transferencia.");

    /// <summary>
    /// ??= reads the disk only while nothing is cached. If the store returns null, _snapshot stays
    /// null, so every later call tries the load again and throws offline.no_catalog with status 0
    /// until a snapshot exists.
    /// </summary>
    private async Task<OfflineSnapshotDto> SnapshotAsync(CancellationToken ct)
    {
        _snapshot ??= await _store.LoadSnapshotAsync(ct);
        return _snapshot ?? throw new ApiException(0, "offline.no_catalog",
            "Este equipo no tiene guardado el catálogo para vender sin conexión: entre una vez a " +
            "la caja con el servidor funcionando.");
    }

    /// <summary>Olvida el catálogo en memoria: la próxima operación lo vuelve a leer de disco.</summary>
    public void Reload() => _snapshot = null;

    /// <summary>
    /// With no session user the key is Guid.Empty, so every call made without a user shares one
    /// cart. A cart is created and stored the first time an operator needs one.
    /// </summary>
    private Cart CurrentCart
    {
        get
        {
            var id = _session.Current?.UserId ?? Guid.Empty;
            return _carts.TryGetValue(id, out var cart)
                ? cart
                : _carts[id] = new Cart();
        }
    }

    /// <summary>
    /// Pasa a la venta en curso del operador las líneas de un borrador que venía del servidor, si
    /// no tiene ya una a medias. Se conservan su clave de operación y el id del borrador para que
    /// el guardado los lleve.
    /// </summary>
    public async Task SeedAsync(IReadOnlyList<DraftLineDto> lines, Guid? operationKey = null,
        Guid? draftId = null, CancellationToken ct = default)
    {
        // Returns before loading the snapshot, so seeding with no lines works even when the device
        // has no saved catalog.
        if (lines.Count == 0) return;
        var c = await SnapshotAsync(ct);
        var cart = CurrentCart;
        // An operator who already has lines keeps that sale untouched: the draft's lines,
        // operation key and draft id are all ignored.
        if (cart.Lines.Count > 0) return;
        // Key and draft id are set before the lines are filtered, so the cart keeps them even when
        // every line is dropped below.
        if (operationKey.HasValue) cart.OperationKey = operationKey.Value;
        cart.DraftId = draftId;
        // ToDictionary needs product ids to be unique in the snapshot and throws on a repeated id.
        var catalog = c.Products.ToDictionary(p => p.Id);
        // Solo líneas de unidad de venta estándar: las presentaciones llevan su propio
        // precio y su propia conversión y solo el servidor las resuelve, y entrarían en esta
        // venta con los números del producto suelto. Mejor perderlas que cobrarlas mal.
        foreach (var l in lines.Where(l => l.Factor == 1 && !l.IsCourtesy))
        {
            // A line is dropped when its product is no longer in the saved catalog or tracks
            // serials. Kept lines keep the draft's unit price, not the current catalog price.
            if (!catalog.TryGetValue(l.ProductId, out var product)) continue;
            if (product.TracksSerials) continue;
            cart.Lines.Add(new Line(Guid.NewGuid(), product, l.Quantity, l.UnitPrice));
        }
    }

    /// <summary>Si alguna venta en curso de este equipo tiene líneas.</summary>
    public bool HasLines => _carts.Values.Any(c => c.Lines.Count > 0);

    /// <summary>
    /// registerId is not used. Returns one register built from the snapshot with no fiscal channel,
    /// and a shift that is always open, with the fixed OfflineSessionId and the construction time.
    /// </summary>
    public async Task<PosContextDto> GetContextAsync(Guid? registerId, CancellationToken ct = default)
    {
        var c = await SnapshotAsync(ct);
        var register = new RegisterDto(c.RegisterId, c.RegisterCode ?? "", c.RegisterName, Guid.Empty, null,
            FiscalChannelKind.None);
        var session = new CashSessionDto(OfflineSessionId, c.RegisterId, c.RegisterName, true,
            "venta sin conexión", _openedUtc, 0, null, null, null, Array.Empty<CashCountDto>());
        return new PosContextDto([register], session, c.FinalConsumerId, false, true, false,
            c.GroupSameProducts);
    }

    /// <summary>
    /// registerId is not used; the current operator's cart is returned.
    /// </summary>
    public async Task<DraftDto> GetDraftAsync(Guid registerId, CancellationToken ct = default)
        => ToDto(CurrentCart, await SnapshotAsync(ct));

    /// <summary>
    /// draftId is not used, because the operator's own cart is always the target. Checks run in
    /// order: presentation, product lookup, serials, quantity sign, whole units, required price.
    /// The first that fails throws.
    /// </summary>
    public async Task<DraftDto> AddItemAsync(Guid draftId, AddItemRequest request, CancellationToken ct = default)
    {
        var c = await SnapshotAsync(ct);
        if (request.PresentationId is not null)
            throw NeedsServer("Vender por presentación");
        // A given ProductId wins and Code is not read. With neither given, Find searches for an
        // empty code.
        var product = request.ProductId is { } id
            ? c.Products.FirstOrDefault(p => p.Id == id)
            : Find(c, request.Code ?? "");
        if (product is null)
            throw new ApiException(404, "offline.not_found",
                $"No existe un producto con el código «{request.Code}» en el catálogo guardado en este equipo. " +
                "Búsquelo por nombre (F2); si es nuevo, créelo en Productos cuando vuelva la conexión.");
        if (product.TracksSerials)
            throw NeedsServer($"{product.Name} lleva serie o IMEI: venderlo");
        if (request.Quantity <= 0)
            throw new ApiException(400, "sale.quantity", "La cantidad debe ser mayor que cero.");
        // For a product sold in whole units, 1.5 fails because Truncate(1.5) is 1, while 2.0
        // passes because Truncate(2.0) equals 2.0.
        if (!product.AllowsFraction && request.Quantity != decimal.Truncate(request.Quantity))
            throw new ApiException(400, "sale.quantity_integer",
                $"{product.Name} se vende por unidades enteras.");
        // A product that asks for its price needs a positive UnitPrice in the request. For any
        // other product the request's UnitPrice is ignored and the catalog price is used.
        if (product.AsksPrice && (request.UnitPrice is not { } ap || ap <= 0))
            throw new ApiException(400, "sale.price_required",
                $"{product.Name} pide el precio al venderlo: digítelo.");
        var price = product.AsksPrice ? request.UnitPrice!.Value : product.Price;

        var cart = CurrentCart;
        // Grouping merges only into the last line with the same product and the same unit price,
        // and only for products sold in whole units. With grouping on, scanning one item twice at
        // 2,000 leaves one line with quantity 2, while each weighing of a fractional product adds
        // its own line.
        var existing = c.GroupSameProducts
            ? cart.Lines.LastOrDefault(l => l.Product.Id == product.Id && !product.AllowsFraction && l.UnitPrice == price)
            : null;
        if (existing is not null)
            existing.Quantity += request.Quantity;
        else
            cart.Lines.Add(new Line(Guid.NewGuid(), product, request.Quantity, price));

        // Marks the change time shown in the draft.
        cart.UpdatedUtc = DateTime.UtcNow;
        return ToDto(cart, c);
    }

    /// <summary>
    /// First looks for a case-insensitive match on the trimmed code, then for a barcode equal to
    /// it. A code match wins even when another product carries the same text as a barcode.
    /// </summary>
    private static OfflineProductDto? Find(OfflineSnapshotDto s, string code)
    {
        string q = code.Trim();
        return s.Products.FirstOrDefault(p => p.Code.Equals(q, StringComparison.OrdinalIgnoreCase))
               ?? s.Products.FirstOrDefault(p => p.Barcodes.Contains(q));
    }

    /// <summary>
    /// Discounts are refused before the line is looked up. Quantity and price are optional and each
    /// is checked only when given. draftId is not used.
    /// </summary>
    public async Task<DraftDto> UpdateLineAsync(Guid draftId, Guid lineId,
        UpdateLineRequest request, CancellationToken ct = default)
    {
        var c = await SnapshotAsync(ct);
        // Sin conexión no se aplican descuentos por línea.
        if (request.DiscountType is { } dt && dt != DiscountType.None)
            throw NeedsServer("El descuento");
        var cart = CurrentCart;
        var line = cart.Lines.FirstOrDefault(l => l.Id == lineId)
                   ?? throw new ApiException(404, "draft.line", "La línea ya no está en la venta.");
        if (request.Quantity is { } q)
        {
            if (q <= 0)
                throw new ApiException(400, "sale.quantity", "La cantidad debe ser mayor que cero.");
            if (!line.Product.AllowsFraction && q != decimal.Truncate(q))
                throw new ApiException(400, "sale.quantity_integer",
                    $"{line.Product.Name} se vende por unidades enteras.");
            // Baja de cantidad: lo quitado queda en la auditoría local.
            if (q < line.Quantity)
                await RecordAsync(c.RegisterId, "sales.quantity_reduced", [Removed(line, line.Quantity - q)], ct);
            line.Quantity = q;
        }
        if (request.UnitPrice is { } price)
        {
            if (price < 0)
                throw new ApiException(400, "sale.price", "El precio no puede ser negativo.");
            // Zero is accepted as a price. The typed value goes through the same rounding policy
            // as the totals.
            line.UnitPrice = Rounding.Round(price);
        }
        cart.UpdatedUtc = DateTime.UtcNow;
        return ToDto(cart, c);
    }

    /// <summary>
    /// An unknown lineId changes nothing and writes no audit, and the current draft is returned.
    /// The audit entry is written before the line leaves the cart. authorizationId is not used.
    /// </summary>
    public async Task<DraftDto> RemoveLineAsync(Guid draftId, Guid lineId,
        Guid? authorizationId = null, CancellationToken ct = default)
    {
        var cart = CurrentCart;
        var c = await SnapshotAsync(ct);
        var removed = cart.Lines.FirstOrDefault(l => l.Id == lineId);
        if (removed is not null) await RecordAsync(c.RegisterId, "sales.line_removed", [Removed(removed, removed.Quantity)], ct);
        cart.Lines.RemoveAll(l => l.Id == lineId);
        cart.UpdatedUtc = DateTime.UtcNow;
        return ToDto(cart, c);
    }

    /// <summary>
    /// Writes the audit entry even when the cart is empty, with an empty line list. Reset then
    /// gives the next sale a new Id and OperationKey.
    /// </summary>
    public async Task<DraftDto> CancelDraftAsync(Guid draftId, Guid? authorizationId = null, CancellationToken ct = default)
    {
        var cart = CurrentCart;
        var c = await SnapshotAsync(ct);
        await RecordAsync(c.RegisterId, "sales.draft_cancelled", cart.Lines.Select(l => Removed(l, l.Quantity)).ToList(), ct);
        cart.Reset();
        return ToDto(cart, c);
    }

    /// <summary>
    /// Audit lines carry code, name, quantity and unit price. The three trailing fields, which hold
    /// list price and taxes in a saved sale, are null here.
    /// </summary>
    private static OfflineSaleLineDto Removed(Line line, decimal quantity) => new(
        line.Product.Id, line.Product.Code, line.Product.Name, quantity, line.UnitPrice, null, null, null);

    /// <summary>
    /// Deja en la auditoría local el cajero actual y las líneas quitadas, aunque la venta no llegue
    /// a guardarse.
    /// </summary>
    private Task RecordAsync(Guid registerId, string action,
        IReadOnlyList<OfflineSaleLineDto> lines, CancellationToken ct)
        => _sync.RecordAuditAsync(registerId, _session.Current?.UserId, _session.Current?.DisplayName ?? "CAJERO",
            action, lines, ct);

    /// <summary>
    /// draftId is not used. Checks run in order: empty sale, exchange, tip, payment methods, amount
    /// short. The totals come from the same ToDto the operator has been seeing.
    /// </summary>
    public async Task<SaleDto> CheckoutAsync(Guid draftId, CheckoutRequest request, CancellationToken ct = default)
    {
        var c = await SnapshotAsync(ct);
        var cart = CurrentCart;
        if (cart.Lines.Count == 0)
            throw new ApiException(400, "sale.empty", "La venta no tiene productos.");
        if (request.Exchange is not null)
            throw NeedsServer("El cambio de productos");
        if (request.Tip > 0)
            throw NeedsServer("La propina");
        // Any payment other than cash, card or transfer makes the whole checkout need the server.
        if (request.Payments.Any(p => p.Method is not (PayMethod.Cash or PayMethod.Card or PayMethod.Transfer)))
            throw NeedsServer("Ese medio de pago");
        var draft = ToDto(cart, c);
        var tendered = request.Payments.Sum(p => p.Amount);
        // With a total of 10,000 and payments of 6,000 by card plus 3,000 in cash, 9,000 is
        // tendered and the error says 1,000 is missing. Sums at or above the total go on.
        if (tendered < draft.Total)
            throw new ApiException(400, "payment.short", $"Falta por pagar {PosState.Money(draft.Total - tendered)}.");
        var methods = c.PaymentMethods.ToDictionary(m => m.Id);
        var cashier = _session.Current?.DisplayName ?? "CAJERO";
        var salePayments = new List<SalePaymentDto>();
        var payments = new List<OfflinePaymentDto>();
        decimal change = 0;
        foreach (var p in request.Payments)
        {
            // Method name from the snapshot's methods. It is null when MethodId is absent or not
            // in the snapshot.
            var name = p.MethodId is { } id && methods.TryGetValue(id, out var m) ? m.Name : null;
            // For cash, the amount handed over is Tendered when that is larger than Amount. Amount
            // 8,000 with Tendered 10,000 gives 10,000 handed over and 2,000 given back. A Tendered
            // below Amount is raised to Amount, so change never goes negative. Other methods give
            // back nothing.
            var amount = p.Method == PayMethod.Cash
                ? Math.Max(p.Tendered ?? p.Amount, p.Amount) : p.Amount;
            var givenBack = p.Method == PayMethod.Cash ? amount - p.Amount : 0;
            change += givenBack;
            salePayments.Add(new SalePaymentDto(
                p.Method, p.Amount, amount, givenBack, p.CardBrand, p.CardLast4, p.ApprovalCode, name, p.Reference, null));
            // The queued payment keeps the handed-over amount only for cash, and one reference
            // that is the approval code when present and the typed reference otherwise.
            payments.Add(new OfflinePaymentDto(
                p.Method, p.Amount, p.Method == PayMethod.Cash ? amount : null,
                p.MethodId, name, p.ApprovalCode ?? p.Reference));
        }
        // Each queued line also stores list price, tax percent and liquor tax per unit, so
        // OfflineSalesAsync can rebuild the sale later even if the product has left the catalog.
        var lines = cart.Lines.Select(l => new OfflineSaleLineDto(
            l.Product.Id, l.Product.Code, l.Product.Name, l.Quantity, l.UnitPrice,
            l.Product.Price, l.Product.TaxPercent, l.Product.LiquorTaxPerUnit)).ToList();
        OfflineSaleDto saved;
        // Storage failures of these three kinds become offline.save with status 0. The cart is not
        // reset on failure, so a retry sends the same lines and the same OperationKey.
        try
        {
            saved = await _sync.SaveSaleAsync(c.RegisterId, cashier, lines, payments, ct,
                cashierId: _session.Current?.UserId, warehouseId: c.WarehouseId,
                operationKey: cart.OperationKey, draftId: cart.DraftId, total: draft.Total);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            throw new ApiException(0, "offline.save", ex.Message);
        }
        // ToSale copies the lines into its own list before Reset clears the cart. Swapping these
        // two steps would produce a sale with no lines.
        var sale = ToSale(saved, cart.Lines, salePayments, change, c);
        // Cached so GetSaleAsync and both print methods can find the sale right after checkout.
        _sales[sale.Id] = sale;
        cart.Reset();
        return sale;
    }

    /// <summary>La venta tal como la ve la caja, hecha con las líneas y los cobros guardados.</summary>
    private static SaleDto ToSale(OfflineSaleDto saved, IReadOnlyList<Line> lines,
        IReadOnlyList<SalePaymentDto> payments, decimal change, OfflineSnapshotDto s)
    {
        // A throwaway Cart lets ToSale reuse ToDto, so the sale's totals are exactly the draft's.
        // Calculate runs again for each line's base and tax, which DraftLineDto does not carry.
        // Index i lines the two up because both come from the same list in the same order.
        var cart = new Cart();
        cart.Lines.AddRange(lines);
        var draft = ToDto(cart, s);
        var calcLines = Calculate(lines, s).Lines;
        var saleLines = draft.Lines.Select((l, i) =>
        {
            var calcLine = calcLines[i];
            // Sale lines are numbered from 1 in cart order.
            return new SaleLineDto(i + 1, l.ProductId, l.Code, l.Name, l.Unit, l.Quantity, l.UnitPrice,
                calcLine.Gross, calcLine.DiscountTotal, calcLine.Base, calcLine.Tax, calcLine.Total,
                l.TaxCode, l.TaxPercent, 0, null, 1, null, false, calcLine.LiquorTax, null);
        }).ToList();
        // Id, number, issue time and cashier come from the saved record. The customer is always
        // the snapshot's final consumer or the built-in fallback.
        return new SaleDto(
            saved.Id, SaleType.Sale, saved.Number, saved.IssuedUtc, s.RegisterName, saved.Cashier,
            s.FinalConsumerId, s.FinalConsumerName ?? "Consumidor final",
            s.FinalConsumerDocument ?? "222222222222",
            draft.Gross, draft.Discount, draft.Base, draft.Tax, draft.Total, change,
            null, null, null, true, saleLines, payments,
            LiquorTax: draft.LiquorTax);
    }

    /// <summary>
    /// Las ventas hechas sin conexión: las de esta sesión y las que siguen en la cola esperando
    /// subir, de la más reciente a la más antigua.
    /// </summary>
    public async Task<IReadOnlyList<SaleDto>> OfflineSalesAsync(CancellationToken ct = default)
    {
        // Sales already cached are skipped, so a sale from this session keeps the card details
        // that a queued record does not hold.
        var c = await SnapshotAsync(ct);
        // Unlike SeedAsync, grouping by id first tolerates repeated product ids by keeping the
        // first.
        var products = c.Products.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        foreach (var pending in await _store.PendingAsync(ct))
        {
            if (_sales.ContainsKey(pending.Id)) continue;
            var lines = pending.Lines.Select(l =>
            {
                // A product missing from the catalog is rebuilt from the queued line's own code,
                // name and list price, falling back to the unit price when no list price was
                // stored.
                var product = products.TryGetValue(l.ProductId, out var known)
                    ? known
                    : new OfflineProductDto(l.ProductId, l.Code, Array.Empty<string>(), l.Name,
                        l.ListPrice ?? l.UnitPrice, "UND", false, false, null, null, "", 0, 0,
                        false, null, false, false, false);
                // Tax and liquor tax saved with the sale replace the catalog's current values, so
                // the rebuilt totals use the rates that applied when it was sold.
                product = product with
                {
                    TaxPercent = l.TaxPercent ?? product.TaxPercent,
                    LiquorTaxPerUnit = l.LiquorTaxPerUnit ?? product.LiquorTaxPerUnit
                };
                return new Line(Guid.NewGuid(), product, l.Quantity, l.UnitPrice);
            }).ToList();
            var payments = pending.Payments.Select(p =>
            {
                // Change is rebuilt for cash as max(0, tendered − amount). A payment with no
                // stored Tendered counts as exact.
                var tendered = p.Tendered ?? p.Amount;
                var givenBack = p.Method == PayMethod.Cash ? Math.Max(0, tendered - p.Amount) : 0;
                return new SalePaymentDto(
                    p.Method, p.Amount, tendered, givenBack, null, null, null, p.Name, p.Reference, null);
            }).ToList();
            // The sale's change is the sum of the rebuilt per-payment change.
            _sales[pending.Id] = ToSale(pending, lines, payments, payments.Sum(p => p.Change), c);
        }
        // Newest first by issue time.
        return _sales.Values.OrderByDescending(x => x.IssuedUtc).ToList();
    }

    /// <summary>El recibo de una venta hecha sin conexión.</summary>
    public async Task<PrintDocumentDto> GetSalePrintAsync(Guid saleId, bool openDrawer,
        CancellationToken ct = default, Guid? authorizationId = null)
    {
        // Only sales in _sales can print. A queued sale joins them once OfflineSalesAsync has run,
        // and any other id makes GetSaleAsync throw. authorizationId is not used.
        var c = await SnapshotAsync(ct);
        var sale = await GetSaleAsync(saleId, ct);
        return Ticket(c, sale, openDrawer, copy: false);
    }

    /// <summary>
    /// A copy never asks to open the drawer.
    /// </summary>
    public async Task<PrintDocumentDto> GetCopyPrintAsync(Guid saleId, CancellationToken ct = default)
    {
        var c = await SnapshotAsync(ct);
        var sale = await GetSaleAsync(saleId, ct);
        return Ticket(c, sale, openDrawer: false, copy: true);
    }

    /// <summary>El recibo de una venta: con el diseño guardado si lo hay; si no, la maquetación de
    /// siempre con la cabecera y el pie guardados.</summary>
    public static PrintDocumentDto Ticket(OfflineSnapshotDto s, SaleDto sale, bool openDrawer, bool copy)
    {
        // The saved design is tried first. A null result means no design, no frame, or a failure
        // while building it.
        var designed = DesignedTicket(s, sale, openDrawer, copy);
        if (designed is not null) return designed;
        // A saved header or footer replaces the built ones as a whole. The default footer is a cut
        // followed by a drawer pulse.
        var header = s.TicketHeaderLines ?? FallbackHeader(s);
        var footer = s.TicketFooterLines ?? [new PrintLine(PrintLineKind.Cut), new PrintLine(PrintLineKind.Pulse)];
        // The date printed on the ticket is the sale's issue time converted to business time.
        return SaleTicketLayout.Build(sale, header, footer,
            BusinessTime.ToBusinessTime(sale.IssuedUtc).ToString("dd/MM/yyyy HH:mm"),
            s.ShowTaxBreakdown, copy, openDrawer, businessFooter: s.TicketFooter);
    }

    /// <summary>
    /// El recibo con el diseño que se guardó, maquetado con el mismo motor de informes. Null si no
    /// hay diseño o marco, o si el diseño no se lee o el motor falla: el recibo lo saca la
    /// maquetación de siempre.
    /// </summary>
    private static PrintDocumentDto? DesignedTicket(OfflineSnapshotDto s, SaleDto sale, bool openDrawer, bool copy)
    {
        // Both a non-empty design and a frame are required.
        if (string.IsNullOrEmpty(s.TicketDesignJson) || s.Frame is null) return null;
        try
        {
            var layout = ReportLayout.FromJson(s.TicketDesignJson);
            // The printed-at time is the frame's local now, not the sale's issue time.
            var data = SaleDocument.Schema.Build(new SalePrint(sale, null, s.Frame with { PrintedLocal = s.Frame.Local(DateTime.UtcNow) }, copy));
            var run = new ReportRunInfo(s.Frame.BusinessName, s.TaxId, "Venta", null, null,
                s.Frame.Local(DateTime.UtcNow), s.Frame.Logo);
            // The final with replaces the drawer flag from ToPrint: the drawer opens only when
            // asked and the sale has at least one cash payment.
            return ReportRasterWriter.ToPrint(ReportEngine.Build(layout, data, run), "Venta", openDrawer)
                with { OpenDrawer = openDrawer && sale.Payments.Any(p => p.Method == PayMethod.Cash) };
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    /// <summary>
    /// La cabecera de siempre cuando no se guardó otra: el nombre del negocio, el NIT con su dígito
    /// de verificación, las líneas de la cabecera y una raya.
    /// </summary>
    private static List<PrintLine> FallbackHeader(OfflineSnapshotDto s)
    {
        // The business name is centred, bold, and marked for substitution.
        var lines = new List<PrintLine>
        {
            new PrintLine(PrintLineKind.Text, s.BusinessName, PrintAlign.Center, Bold: true, Substitution: true)
        };
        // The NIT line appears only when NitBase yields digits, and its check digit is computed
        // here with TaxCatalog.CheckDigit, not read from storage.
        var nitBase = ContactInput.NitBase(s.TaxId ?? "");
        if (nitBase is { Length: > 0 })
            lines.Add(new PrintLine(PrintLineKind.Text, $"NIT {nitBase}-{TaxCatalog.CheckDigit(nitBase)}",
                PrintAlign.Center));
        // The header is split on '\n' with empty pieces dropped. TrimEnd also strips a trailing
        // '\r' from text saved with Windows line endings.
        foreach (var l in (s.TicketHeader ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
            lines.Add(new PrintLine(PrintLineKind.Text, l.TrimEnd(), PrintAlign.Center));
        lines.Add(new PrintLine(PrintLineKind.Separator));
        return lines;
    }

    /// <summary>
    /// Being expression-bodied and not async, the throw for an unknown id happens when the method
    /// is called, not in a returned faulted Task.
    /// </summary>
    public Task<SaleDto> GetSaleAsync(Guid id, CancellationToken ct = default) =>
        _sales.TryGetValue(id, out var sale) ? Task.FromResult(sale) : throw NeedsServer("Consultar esa venta");

    /// <summary>
    /// Without a server this does nothing and completes at once, so callers do not fail.
    /// </summary>
    public Task OpenDrawerAsync(OpenDrawerRequest request, CancellationToken ct = default) =>
        Task.CompletedTask;

    /// <summary>
    /// With no saved methods, a single cash method named Efectivo with an empty id is offered. Each
    /// method's position in the list becomes its sort order.
    /// </summary>
    public async Task<IReadOnlyList<PaymentMethodDto>> GetPaymentMethodsAsync(CancellationToken ct = default)
    {
        var c = await SnapshotAsync(ct);
        var methods = c.PaymentMethods.Count > 0
            ? c.PaymentMethods : ([new OfflinePaymentMethodDto(Guid.Empty, "Efectivo", PayMethod.Cash, false)]);
        return methods.Select((m, i) => new PaymentMethodDto(
            m.Id, m.Name, m.Kind, m.RequiresReference, i, true, false)).ToList();
    }

    /// <summary>La misma cuenta que el servidor, con el mismo SaleCalculator y los impuestos del
    /// catálogo guardado.</summary>
    private static CalcResult Calculate(IReadOnlyList<Line> lines, OfflineSnapshotDto s)
        => SaleCalculator.Calculate(lines.Select(l => new CalcLine(l.Quantity, l.UnitPrice,
            Discount.None, l.Product.TaxPercent, l.Product.LiquorTaxPerUnit)).ToList(),
            Discount.None, Rounding);

    /// <summary>
    /// Per-line results are read by index, which works because Calculate returns one result per
    /// cart line in order.
    /// </summary>
    private static DraftDto ToDto(Cart cart, OfflineSnapshotDto s)
    {
        var calc = Calculate(cart.Lines, s);
        var reglas = calc.Lines;
        var draftLines = cart.Lines.Select((l, i) =>
        {
            var calcLine = reglas[i];
            return new DraftLineDto(
                l.Id, l.Product.Id, l.Product.Code, l.Product.Name, l.Product.Unit,
                l.Product.ByWeight ? SellBy.Weight : SellBy.Unit,
                l.Quantity, l.UnitPrice, l.Product.Price, DiscountType.None, 0,
                calcLine.Gross, calcLine.DiscountTotal, calcLine.Total,
                l.Product.TaxCode, l.Product.TaxPercent, 1, false, null, null,
                false, l.Product.HasImage, l.Product.ImageVersion, calcLine.LiquorTax);
        }).ToList();
        return new DraftDto(
            cart.Id, false, null, cart.UpdatedUtc, s.FinalConsumerId,
            s.FinalConsumerName ?? "Consumidor final",
            s.FinalConsumerDocument ?? "222222222222",
            draftLines,
            DiscountType.None, 0, calc.Gross, calc.Discount, calc.Base, calc.Tax, calc.Total,
            cart.Lines.Sum(l => l.Product.AllowsFraction ? 1m : l.Quantity),
            CashSuggestions.For(calc.Total, CountryFormat.Current.Bills),
            LiquorTax: calc.LiquorTax);
    }

    /// <summary>
    /// Fields the offline catalog does not hold are filled with fixed values: zero, false and
    /// ProductType.Standard.
    /// </summary>
    private static PosProductDto ToPos(OfflineProductDto p) => new(
        p.Id, p.Code, p.Name, p.Price, p.Unit,
        p.ByWeight ? SellBy.Weight : SellBy.Unit, 0, false, p.Category, ProductType.Standard,
        p.HasImage, p.ImageVersion, p.TracksSerials, AsksPrice: p.AsksPrice);

    /// <summary>
    /// Only products flagged QuickAccess, in snapshot order. registerId is not used.
    /// </summary>
    public async Task<IReadOnlyList<PosProductDto>> GetQuickProductsAsync(
        CancellationToken ct = default, Guid? registerId = null)
    {
        var c = await SnapshotAsync(ct);
        return c.Products.Where(p => p.QuickAccess).Select(ToPos).ToList();
    }

    /// <summary>
    /// A stored category list is returned as is. Otherwise categories come from product category
    /// names in order of first appearance, with the id and the count of products taken from that
    /// group. Groups with no id are dropped after numbering, so the order indexes can have gaps.
    /// </summary>
    public async Task<IReadOnlyList<CategoryDto>> GetCategoriesAsync(CancellationToken ct = default)
    {
        var c = await SnapshotAsync(ct);
        if (c.Categories is not null) return c.Categories;
        return c.Products.Where(p => p.Category is not null).GroupBy(p => p.Category!)
            .Select((g, i) => new CategoryDto(g.First().CategoryId ?? Guid.Empty, g.Key, i, true, g.Count()))
            .Where(x => x.Id != Guid.Empty).ToList();
    }

    public async Task<IReadOnlyList<PosProductDto>> SearchPosProductsAsync(
        string text, int take = 30, CancellationToken ct = default, Guid? categoryId = null,
        string? mode = null, Guid? registerId = null)
    {
        var c = await SnapshotAsync(ct);
        IEnumerable<OfflineProductDto> query = c.Products;
        // The category filter applies before the text filter, so an exact code outside the chosen
        // category is not found.
        if (categoryId is { } cat)
            query = query.Where(p => p.CategoryId == cat);
        // Null or blank text skips filtering and sorting, returning the first take products in
        // snapshot order.
        var q = text?.Trim();
        if (!string.IsNullOrEmpty(q))
        {
            // El código o el código de barras exactos siempre entran y van primero. Con «exact» el
            // código o el nombre deben empezar por el texto; con «broad» el nombre debe tener todas
            // las palabras; si no, el nombre contiene el texto o el código empieza por él.
            var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // In broad mode, «coca 1.5» matches a name holding both words in any order. Exact code
            // or barcode hits sort first with key 0, and the rest follow by name.
            query = query
                .Where(p => p.Code.Equals(q, StringComparison.OrdinalIgnoreCase) || p.Barcodes.Contains(q)
                    || mode switch
                    {
                        "exact" => p.Code.StartsWith(q, StringComparison.OrdinalIgnoreCase)
                            || p.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase),
                        "broad" => words.All(w => p.Name.Contains(w, StringComparison.OrdinalIgnoreCase)),
                        _ => p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                            || p.Code.StartsWith(q, StringComparison.OrdinalIgnoreCase)
                    })
                .OrderBy(p => p.Code.Equals(q, StringComparison.OrdinalIgnoreCase) || p.Barcodes.Contains(q) ? 0 : 1)
                .ThenBy(p => p.Name);
        }
        // take applies after filtering and ordering, so exact hits are never cut off before
        // others.
        return query.Take(take).Select(ToPos).ToList();
    }

    /// <summary>
    /// Like every NeedsServer stub below, this throws when called, not through a faulted Task, so
    /// the caller's try block must wrap the call itself.
    /// </summary>
    public Task<DraftDto> SetTotalDiscountAsync(Guid draftId, TotalDiscountRequest request, CancellationToken ct = default)
        => throw NeedsServer("El descuento");

    public Task<DraftDto> SetCouponAsync(Guid draftId, string code, CancellationToken ct = default)
        => throw NeedsServer("El cupón");

    public Task<DraftDto> SetCustomerAsync(Guid draftId, SetCustomerRequest request, CancellationToken ct = default)
        => throw NeedsServer("Elegir cliente");

    public Task<DraftDto> SetPriceListAsync(Guid draftId, SetPriceListRequest request, CancellationToken ct = default)
        => throw NeedsServer("Cambiar la lista de precios");

    /// <summary>
    /// Empty lists rather than errors, so price-list pickers show nothing and do not fail.
    /// </summary>
    public Task<IReadOnlyList<PosPriceListDto>> GetPosPriceListsAsync(
        Guid? registerId, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<PosPriceListDto>>(Array.Empty<PosPriceListDto>());

    public Task<IReadOnlyList<ListPriceDto>> GetLineListPricesAsync(
        Guid draftId, Guid lineId, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ListPriceDto>>(Array.Empty<ListPriceDto>());

    /// <summary>
    /// Holding, resuming and taking over sales all need the server; each operator keeps only one
    /// cart here.
    /// </summary>
    public Task<DraftDto> HoldAsync(Guid draftId, HoldRequest request, CancellationToken ct = default)
        => throw NeedsServer("Dejar la venta en espera");

    public Task<IReadOnlyList<HeldDraftDto>> GetHeldAsync(CancellationToken ct = default)
        => throw NeedsServer("Ver las ventas en espera");

    public Task<DraftDto> ResumeAsync(Guid heldId, Guid registerId, CancellationToken ct = default)
        => throw NeedsServer("Retomar una venta en espera");

    public Task<IReadOnlyList<OpenDraftDto>> GetOpenDraftsAsync(Guid sessionId, CancellationToken ct = default)
        => throw NeedsServer("Ver las ventas en curso");

    public Task<DraftDto> TakeOverDraftAsync(Guid draftId, Guid registerId, CancellationToken ct = default,
        Guid? authorizationId = null)
        => throw NeedsServer("Tomar una venta en curso");

    /// <summary>
    /// Shift and cash-drawer operations all need the server, because the offline shift is the fixed
    /// one from GetContextAsync.
    /// </summary>
    public Task<CashSessionDto> OpenSessionAsync(OpenSessionRequest request, CancellationToken ct = default)
        => throw NeedsServer("Abrir el turno");

    public Task<CashMovementDto> AddCashMovementAsync(Guid sessionId, CashMovementRequest request, CancellationToken ct = default)
        => throw NeedsServer("Registrar entradas o salidas de efectivo");

    public Task<CashMovementsDto> GetCashMovementsAsync(Guid sessionId, CancellationToken ct = default)
        => throw NeedsServer("Ver los movimientos de la caja");

    public Task<IReadOnlyList<CashConceptDto>> GetCashConceptsAsync(CancellationToken ct = default)
        => throw NeedsServer("Registrar entradas y salidas de efectivo");

    public Task OpenDrawerToCountAsync(Guid sessionId, OpenDrawerRequest request, CancellationToken ct = default)
        => throw NeedsServer("Abrir el cajón para contar");

    public Task<CashMovementDto> VoidCashMovementAsync(Guid sessionId, Guid movementId, VoidCashMovementRequest request, CancellationToken ct = default)
        => throw NeedsServer("Anular un movimiento");

    public Task<CashReportDto> GetCashReportAsync(Guid sessionId, CancellationToken ct = default)
        => throw NeedsServer("El informe de caja");

    public Task<CashReportDto> CloseSessionAsync(Guid sessionId, CloseSessionRequest request, CancellationToken ct = default)
        => throw NeedsServer("Cerrar la caja");

    public Task<IReadOnlyList<CashSessionDto>> GetSessionsAsync(int take = 100, CancellationToken ct = default)
        => throw NeedsServer("Ver los turnos");

    public Task<IReadOnlyList<RegisterStatusDto>> GetRegisterStatusAsync(CancellationToken ct = default)
        => throw NeedsServer("Ver el estado de las cajas");

    public Task<IReadOnlyList<CashSessionRowDto>> QuerySessionsAsync(CashSessionsQuery query, CancellationToken ct = default)
        => throw NeedsServer("Ver los turnos");

    public Task<PrintDocumentDto> GetCashReportPrintAsync(Guid sessionId, CancellationToken ct = default)
        => throw NeedsServer("Imprimir el informe de caja");

    public Task<PrintDocumentDto> GetCashCountPrintAsync(Guid sessionId, CancellationToken ct = default)
        => throw NeedsServer("Imprimir el conteo de caja");

    /// <summary>
    /// Sales history is limited to OfflineSalesAsync; searches by query or number need the server.
    /// </summary>
    public Task<PagedResult<SaleSummaryDto>> GetSalesAsync(SalesQuery query, CancellationToken ct = default)
        => throw NeedsServer("Buscar ventas");

    public Task<SaleDto> GetSaleByNumberAsync(string number, CancellationToken ct = default)
        => throw NeedsServer("Buscar ventas");

    /// <summary>
    /// Returns need the server, so an offline sale can only be reprinted, not returned.
    /// </summary>
    public Task<SaleDto> ReturnAsync(ReturnRequest request, CancellationToken ct = default)
        => throw NeedsServer("La devolución");

    public Task<IReadOnlyList<TaxRateDto>> GetTaxesAsync(CancellationToken ct = default)
        => throw NeedsServer("Ver los impuestos");

    public Task<TaxRateDto> SaveTaxAsync(Guid? id, SaveTaxRateRequest request, CancellationToken ct = default)
        => throw NeedsServer("Cambiar impuestos");

    public Task<CategoryDto> SaveCategoryAsync(Guid? id, SaveCategoryRequest request, CancellationToken ct = default)
        => throw NeedsServer("Cambiar categorías");

    /// <summary>
    /// Catalog editing, viewing, import and export all need the server; offline the catalog is
    /// read-only from the snapshot.
    /// </summary>
    public Task<PagedResult<ProductDto>> GetProductsAsync(ProductQuery query, CancellationToken ct = default)
        => throw NeedsServer("Ver los productos");

    public Task<ProductDto> GetProductAsync(Guid id, CancellationToken ct = default)
        => throw NeedsServer("Ver el producto");

    public Task<ProductDto> SaveProductAsync(Guid? id, SaveProductRequest request, CancellationToken ct = default)
        => throw NeedsServer("Cambiar productos");

    public Task<byte[]> ExportProductsAsync(bool excel, CancellationToken ct = default)
        => throw NeedsServer("Exportar productos");

    public Task<ImportResultDto> ImportProductsAsync(Stream content, string fileName, CancellationToken ct = default)
        => throw NeedsServer("Importar productos");
}
