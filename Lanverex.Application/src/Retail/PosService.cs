/*
 * Runs a point-of-sale draft from start to sale. It finds or opens the draft on a register's open
 * cash session and adds lines by product id, code or scale label. It also attaches serial numbers,
 * removes lines, and changes the customer or the price list. Mutating methods load the draft
 * through RequireDraftAsync, change it in memory, write audit entries where an authorization is
 * asked, save once through the unit of work and return the DTO built by ToDtoAsync.
 * ApplyQuantityPriceAsync recomputes volume pricing whenever a product's total units can change,
 * and RepriceAsync reprices every line when the price list changes.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Fiscal;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;
using Microsoft.Extensions.Logging;

namespace Lanverex.Application.Retail;

/// <summary>POS: draft de venta en progreso. Cobrar crea una Sale Final y descarga stock/caja.</summary>
public sealed partial class PosService
{
    private readonly IDataStore _data;
    private readonly IUnitOfWork _uow;
    private readonly ITransactionRunner _tx;
    private readonly INumberAllocator _numbers;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    private readonly AuthorizationGuard _guard;
    private readonly ReferenceData _reference;
    private readonly CatalogService _catalog;
    private readonly InventoryService _inventory;
    private readonly CashService _cash;
    private readonly FiscalIssuer _fiscal;
    private readonly OperationKeys _keys;
    private readonly FiscalDeviceService _fiscalDevice;

    public const int CreditDays = 30;
    internal const string ChargedDraftClosed = "pos.charged_draft_closed";
    public const string DraftTakenOver = "pos.draft_taken_over";

    /// <summary>
    /// Created empty in the constructor, so it holds reservations only for the lifetime of this
    /// service instance.
    /// </summary>
    private readonly Dictionary<Guid, FiscalIssuer.Reservation> _reservedNotes;

    public PosService(IDataStore data, IUnitOfWork uow, ITransactionRunner tx, INumberAllocator numbers, IAuditLog audit, IClock clock,
        AuthorizationGuard guard, ReferenceData reference, CatalogService catalog, InventoryService inventory, CashService cash, FiscalIssuer fiscal,
        OperationKeys keys, FiscalDeviceService fiscalDevice)
    {
        _data = data; _uow = uow; _tx = tx; _numbers = numbers; _audit = audit; _clock = clock; _guard = guard; _reference = reference;
        _catalog = catalog; _inventory = inventory; _cash = cash; _fiscal = fiscal; _keys = keys; _fiscalDevice = fiscalDevice;
        _reservedNotes = new();
    }

    /// <summary>Encola la venta en la impresora fiscal.</summary>
    internal Task QueueFiscalDeviceAsync(Sale sale, CancellationToken ct)
    {
        return _fiscalDevice.QueueAsync(sale, ct);
    }

    /// <summary>Siguiente número de venta para esta caja y tipo de documento.</summary>
    public async Task<NextNumberDto> PeekSaleNumberAsync(Actor actor, Guid registerId, bool electronic, bool asInvoice, CancellationToken ct = default)
    {
        // Peeking needs the same permission as creating a sale; nothing is saved on any path of
        // this method.
        actor.Require("sales.create");
        if (electronic)
        {
            // Electronic numbering comes from the fiscal issuer for the requested document kind; a
            // null answer becomes an empty string.
            return new NextNumberDto(await _fiscal.PeekForSaleAsync(asInvoice, registerId, ct) ?? "");
        }
        CashRegister register = await _reference.RegisterAsync(registerId, ct);
        Branch? branch = await _data.FirstOrDefaultAsync(_data.Query<Branch>().Where(b => b.Id == register.BranchId), ct);
        // A branch prefix wins over any series: prefix "A-" with next number 15 gives "A-15".
        if (branch?.SalePrefix is not null)
        {
            return new NextNumberDto($"{branch.SalePrefix}{branch.SaleNextNumber}");
        }
        // Without a branch prefix, the first sale-ticket series found formats its next number;
        // with no series the result is an empty string.
        DocumentSeries? series = await _data.FirstOrDefaultAsync(_data.Query<DocumentSeries>().Where(s => s.Kind == SeriesKind.SaleTicket), ct);
        return new NextNumberDto(series?.Format(series.NextNumber) ?? "");
    }

    // --- Draft -------------------------------------------------------------------

    public async Task<DraftDto> GetOrCreateDraftAsync(Actor actor, Guid registerId, CancellationToken ct = default)
    {
        actor.Require("sales.create");
        // Branch access is checked before the session lookup, so an actor outside the register's
        // branch never reaches the session or the draft.
        await _reference.RequireBranchAccessAsync(actor, registerId, ct);
        CashSession session = await OpenSessionForRegisterAsync(registerId, ct);
        // An active draft for this actor and session is reused, so calling this again returns the
        // same cart instead of opening a second one.
        SaleDraft? draft = await ActiveDraftOnDeviceAsync(actor, session.Id, ct);
        if (draft is null)
        {
            (Guid customerId, bool walkIn) = await _reference.StartingCustomerAsync(ct);
            // The new draft starts with the business's starting customer, stamped with the current
            // UTC time.
            draft = new SaleDraft(registerId, session.Id, actor.UserId, customerId, _clock.UtcNow);
            if (walkIn)
            {
                // El usuario puede haber desactivado «Consumidor final» después: el cobro se lo va a
                // pedir de todas maneras.
                draft.MarkCustomerPending();
            }
            // Binds the draft to the actor's terminal.
            draft.UseOnDevice(actor.TerminalId);
            // El cliente que entra con la venta ya lleva su lista de precios: se ven los precios finales.
            Guid? list = await _catalog.EffectivePriceListAsync(customerId, registerId, ct);
            if (list is not null)
            {
                // The price selector maps every line to 0; it is applied only to a draft just
                // constructed here, before any line is added.
                draft.SetPriceList(list, _ => 0m, _clock.UtcNow);
            }
            // Only a new draft is added; an existing draft is already loaded and its repricing is
            // saved by the same call below.
            _data.Add(draft);
        }
        else
        {
            // The till shows, and so pays, the cart at today's rate.
            await RepriceAtTodaysRateAsync(draft, ct);
        }
        // One save covers either the new draft or the repriced existing one.
        await _uow.SaveChangesAsync(ct);
        return await ToDtoAsync(draft, ct);
    }

    public async Task<DraftDto> AddItemAsync(Actor actor, Guid draftId, AddItemRequest request, CancellationToken ct = default)
    {
        SaleDraft draft = await RequireDraftAsync(actor, draftId, ct);
        // A product id takes precedence over the code; an id lookup yields a match whose other
        // fields are null, so it carries no presentation or embedded quantity.
        CodeMatch? match = request.ProductId is { } pid
            ? await _data.FirstOrDefaultAsync(_data.Query<Product>().Where(p => p.Id == pid), ct) is { } byId ? new CodeMatch(byId, null, null, null) : null
            : await _catalog.ResolveCodeAsync(request.Code ?? string.Empty, ct);
        // Only when nothing matched, no id was sent and the code parses as a scale-label ticket
        // number; the rest of this method is skipped and the scale-ticket load returns the draft.
        if (match is null && request.ProductId is null && LabelScaleService.TicketNumberFromBarcode(request.Code) is not null)
        {
            // Etiqueta de balanza que siguió al teclado por error: la cargamos igual, no pregunta.
            return await LoadScaleTicketAsync(actor, draftId, new LoadScaleTicketRequest(null, request.Code), ct);
        }
        if (match is null)
        {
            throw AppException.NotFound("sale.product_not_found", "No existe un producto con el código «" + request.Code + "». Búsquelo por nombre (F2) o créelo en Productos.");
        }
        if (request.PresentationId is { } presentationId)
        {
            // An explicit presentation replaces whatever the code resolved, and it must still
            // belong to the product.
            match = match with { Presentation = match.Product.Presentations.FirstOrDefault(x => x.Id == presentationId) ?? throw AppException.NotFound("sale.presentation_not_found", "Esa presentación ya no existe en el producto.") };
        }
        // A quantity resolved from the code wins over the requested quantity.
        decimal quantity = match.Quantity ?? request.Quantity;
        // Open-price products sold without a presentation need a typed price above zero: 0 or -1
        // is rejected before any line changes.
        if (match.Product.AsksPrice && match.Presentation is null)
        {
            decimal open = request.UnitPrice ?? throw new AppException(AppErrorKind.Validation, "sale.price_required", match.Product.Name + " pide el precio al venderlo: digítelo.");
            if (open <= 0)
            {
                throw new AppException(AppErrorKind.Validation, "sale.price_invalid", "El precio debe ser mayor que cero.");
            }
            draft.AddProduct(match.Product, quantity, open, _clock.UtcNow, null, (await _reference.BusinessAsync(ct)).GroupSameProducts, false);
        }
        else
        {
            // Every other product is sold at its list price, so a typed price is refused instead
            // of ignored.
            if (request.UnitPrice is not null)
            {
                throw new AppException(AppErrorKind.Validation, "sale.price_not_asked", match.Product.Name + " se vende a su precio de lista; para cambiarlo use «Cambiar precio».");
            }
            Guid? registerBranch = await _catalog.BranchOfRegisterAsync(draft.RegisterId, ct);
            decimal price;
            // Example: 4 units already in the draft and 2 more scanned price the product at the
            // 6-unit tier; ApplyQuantityPrice moves the existing units to that price before the
            // new line is added at it.
            if (match.Presentation is null && draft.DiningOrderId is null)
            {
                // Precio por volumen del producto base: conserva la línea (si está) más lo que entra.
                price = await _catalog.SaleQuantityPriceAsync(match.Product, draft.QuantityForPricing(match.Product.Id) + quantity, draft.PriceListId, ct, registerBranch);
                draft.ApplyQuantityPrice(match.Product.Id, price, _clock.UtcNow);
            }
            else
            {
                // Un empaque o una comanda tienen su propio precio y no entran en la escala del producto.
                price = await _catalog.SalePriceAsync(match.Product, match.Presentation, draft.PriceListId, ct, registerBranch);
            }
            // Whether the new quantity merges into an existing line depends on the business
            // GroupSameProducts setting.
            draft.AddProduct(match.Product, quantity, price, _clock.UtcNow, match.Presentation, (await _reference.BusinessAsync(ct)).GroupSameProducts, false);
        }
        await _uow.SaveChangesAsync(ct);
        return await ToDtoAsync(draft, ct);
    }

    public async Task<DraftDto> SetSerialsAsync(Actor actor, Guid draftId, Guid lineId, SetSerialsRequest r, CancellationToken ct = default)
    {
        SaleDraft draft = await RequireDraftAsync(actor, draftId, ct);
        SaleDraftLine line = draft.Line(lineId);
        Product product = await RequireProductAsync(line.ProductId, ct);
        if (!product.TracksSerials)
        {
            throw AppException.Conflict("serial.not_tracked", product.Name + " no controla números de serie.");
        }
        Guid warehouseId = await _reference.WarehouseForRegisterAsync(draft.RegisterId, ct);
        // Serials are trimmed, upper-cased with invariant culture, stripped of blanks and
        // deduplicated: " ab1 ", "AB1" and "" become just "AB1".
        List<string> serials = r.Serials.Select(s => s.Trim().ToUpperInvariant()).Where(s => s.Length > 0).Distinct().ToList();
        // Each serial must exist for this product, be available and sit in the register's
        // warehouse; the first failure throws before anything changes on the draft.
        foreach (string s in serials)
        {
            SerialItem? item = await _data.FirstOrDefaultAsync(_data.Query<SerialItem>().Where(x => x.ProductId == product.Id && x.Serial == s), ct)
                ?? throw AppException.NotFound("serial.not_found", $"La serie {s} no existe para {product.Name}.");
            if (!item.IsAvailable)
            {
                throw AppException.Conflict("serial.not_available", "La serie " + s + " ya fue vendida o no está disponible.");
            }
            if (item.WarehouseId != warehouseId)
            {
                throw AppException.Conflict("serial.other_warehouse", "La serie " + s + " está en otra bodega.");
            }
        }
        // The current line is excluded, so resubmitting its own serials passes while a serial held
        // by another line is refused.
        string? duplicated = draft.Lines.Where(l => l.Id != lineId).SelectMany(l => l.SerialList).Intersect(serials).FirstOrDefault();
        if (duplicated is not null)
        {
            throw AppException.Conflict("serial.duplicate", "La serie " + duplicated + " ya está en otra línea.");
        }
        DateTime now = _clock.UtcNow;
        // An empty list leaves the quantity as it is; otherwise the line quantity follows the
        // serial count.
        if (serials.Count > 0 && serials.Count != line.Quantity)
        {
            // Only a reduction needs authorization and an audit entry: quantity 5 with 3 serials
            // loses 2 units, valued at 2 × unit price rounded to 2 decimals.
            if (serials.Count < line.Quantity)
            {
                Guid? authorized = await _guard.RequireAsync(actor, "sales.reduce-quantity", r.AuthorizationId, "sales.quantity_reduced", ct);
                decimal lost = line.Quantity - serials.Count;
                _audit.Add(new AuditEntry(now, "sales.quantity_reduced", actor.UserId, authorized, actor.Terminal, $"{product.Code} {product.Name}: {line.Quantity:0.###} → {serials.Count} (series)", null)
                    .With(await DraftAuditAsync(draft, [new AuditItem(product.Code, product.Name, lost, line.UnitPrice, Math.Round(lost * line.UnitPrice, 2))], ct)));
            }
            // After the quantity changes, the product's volume price is recomputed from the
            // draft's new total units.
            draft.SetQuantity(lineId, serials.Count, product, now);
            await ApplyQuantityPriceAsync(draft, product, ct);
        }
        draft.SetSerials(lineId, serials, now);
        await _uow.SaveChangesAsync(ct);
        return await ToDtoAsync(draft, ct);
    }

    public async Task<DraftDto> RemoveLineAsync(Actor actor, Guid draftId, Guid lineId, Guid? authorizationId = null, CancellationToken ct = default)
    {
        SaleDraft draft = await RequireDraftAsync(actor, draftId, ct);
        // The line is read before removal so its quantity, price and scale ticket are still
        // available for the audit and the release below.
        SaleDraftLine line = draft.Line(lineId);
        Product product = await RequireProductAsync(line.ProductId, ct);
        // Authorization is required before anything is removed, so a refusal leaves the draft
        // untouched.
        Guid? by = await _guard.RequireAsync(actor, "sales.remove-line", authorizationId, "sales.line_removed", ct);
        draft.RemoveLine(lineId, _clock.UtcNow);
        // The remaining units of the same product may fall to a lower volume tier; with none left
        // the pricing step returns early.
        await ApplyQuantityPriceAsync(draft, product, ct);
        // A scale ticket is released only when no remaining line still carries it.
        if (line.ScaleTicketId is { } ticket && draft.Lines.All(l => l.ScaleTicketId != ticket))
        {
            await ReleaseScaleTicketsAsync(draft.Id, ticket, ct);
        }
        // The audited amount is quantity × unit price rounded to 2 decimals: 0.75 × 3.99 = 2.9925
        // gives 2.99.
        _audit.Add(new AuditEntry(_clock.UtcNow, "sales.line_removed", actor.UserId, by, actor.Terminal, $"{product.Code} {product.Name} x {line.Quantity:0.###}", null)
            .With(await DraftAuditAsync(draft, [new AuditItem(product.Code, product.Name, line.Quantity, line.UnitPrice, Math.Round(line.Quantity * line.UnitPrice, 2))], ct)));
        await _uow.SaveChangesAsync(ct);
        return await ToDtoAsync(draft, ct);
    }

    // --- Precio por volumen ------------------------------------------------------
    //
    // Recalcula el precio por volumen del producto con la cantidad total que lleva la venta. Las ventas
    // de una comanda y los productos que piden el precio no se tocan.
    private async Task ApplyQuantityPriceAsync(SaleDraft draft, Product product, CancellationToken ct)
    {
        // Dining-order drafts and open-price products keep their prices, so the method returns
        // before any lookup.
        if (draft.DiningOrderId is not null || product.AsksPrice)
        {
            return;
        }
        decimal units = draft.QuantityForPricing(product.Id);
        // Zero units, for example after the product's last line is removed, leaves nothing to
        // price.
        if (units == 0)
        {
            return;
        }
        Guid registerBranch = await _catalog.BranchOfRegisterAsync(draft.RegisterId, ct);
        draft.ApplyQuantityPrice(
            product.Id,
            await _catalog.SaleQuantityPriceAsync(product, units, draft.PriceListId, ct, registerBranch),
            _clock.UtcNow);
    }

    // --- Cliente -----------------------------------------------------------------

    public async Task<DraftDto> SetCustomerAsync(Actor actor, Guid draftId, SetCustomerRequest r, CancellationToken ct = default)
    {
        SaleDraft draft = await RequireDraftAsync(actor, draftId, ct);
        // Only an existing, active customer can be set.
        if (!await _data.AnyAsync(_data.Query<Domain.Customers.Customer>().Where(c => c.Id == r.CustomerId && c.IsActive), ct))
        {
            throw AppException.NotFound("customer.not_found", "Cliente no encontrado.");
        }
        draft.SetCustomer(r.CustomerId, _clock.UtcNow);
        // For a dining-order draft the customer is copied to the order and the price list stays as
        // it is; a missing order is skipped without error.
        if (draft.DiningOrderId is { } orderId)
        {
            DiningOrder? order = await _data.FirstOrDefaultAsync(_data.Query<DiningOrder>().Where(o => o.Id == orderId), ct);
            order?.SetCustomer(await _reference.OrderCustomerAsync(r.CustomerId, ct), _clock.UtcNow);
        }
        else
        {
            // Toma la lista de precios que corresponde al cliente en esta caja y reprecia si cambia.
            Guid? list = await _catalog.EffectivePriceListAsync(r.CustomerId, draft.RegisterId, ct);
            // Reprices only when the customer's effective list differs from the draft's; unlike
            // SetPriceListAsync this asks no authorization and writes no audit entry.
            if (list != draft.PriceListId)
            {
                await RepriceAsync(draft, list, ct);
            }
        }
        await _uow.SaveChangesAsync(ct);
        return await ToDtoAsync(draft, ct);
    }

    /// <summary>
    /// Vuelve a precificar las líneas de un draft según una lista (o precio normal con null) y deja
    /// el draft con esa lista para que los cambios posteriores —cantidad, peso— partan del mismo precio.
    /// </summary>
    private async Task RepriceAsync(SaleDraft draft, Guid? list, CancellationToken ct)
    {
        (_, Dictionary<Guid, Product> products, _) = await LoadLinesAsync(draft, ct);
        Guid branch = await _catalog.BranchOfRegisterAsync(draft.RegisterId, ct);
        Dictionary<Guid, decimal> prices = [];
        foreach (SaleDraftLine line in draft.Lines)
        {
            // Expects LoadLinesAsync to return a product for every line's product id; a missing
            // one throws when indexed.
            Product product = products[line.ProductId];
            ProductPresentation? presentation = product.Presentations.FirstOrDefault(p => p.Id == line.PresentationId);
            // Scale-ticket lines and open-price lines without a presentation keep their current
            // unit price; every other line is priced from the new list, or from the normal price
            // when the list is null.
            prices[line.Id] = line.ScaleTicketId is not null || (product.AsksPrice && presentation is null) ? line.UnitPrice : await _catalog.SalePriceAsync(product, presentation, list, ct, branch);
        }
        // Prices are computed for all lines first and applied together with the new list.
        draft.SetPriceList(list, line => prices[line.Id], _clock.UtcNow);
        // Con la lista nueva se recalcula también el precio por volumen de cada producto.
        foreach (Product product in products.Values)
        {
            await ApplyQuantityPriceAsync(draft, product, ct);
        }
    }

    // --- Lista de precios ---------------------------------------------------------

    /// <summary>
    /// Cajero con permiso: elige la lista de precios y reprecia las líneas de la venta abierta.
    /// </summary>
    public async Task<DraftDto> SetPriceListAsync(Actor actor, Guid draftId, SetPriceListRequest r, CancellationToken ct = default)
    {
        SaleDraft draft = await RequireDraftAsync(actor, draftId, ct);
        // Dining-order drafts take their price list from the restaurant account, so they are
        // refused here.
        if (draft.DiningOrderId is not null)
        {
            throw AppException.Conflict("draft.dining_price_list", "Esta venta es de una cuenta del restaurante: cambie la lista de precios en la cuenta.");
        }
        // Choosing the current list returns at once, with no authorization, audit or save.
        if (r.PriceListId == draft.PriceListId)
        {
            return await ToDtoAsync(draft, ct);
        }
        Guid? branch = await _catalog.BranchOfRegisterAsync(draft.RegisterId, ct);
        // The new list is validated against the register's branch; the old one is only named (null
        // branch), so a list since deactivated can still appear in the audit text.
        string name = await PriceListNameAsync(r.PriceListId, branch, ct);
        string before = await PriceListNameAsync(draft.PriceListId, null, ct);
        // Authorization is asked after validation, so an unusable list fails before anyone is
        // asked to authorize.
        Guid? by = await _guard.RequireAsync(actor, "sales.price-change", r.AuthorizationId, "sales.price_change", ct);
        await RepriceAsync(draft, r.PriceListId, ct);
        // The audit text reads "before → after", e.g. "Precio normal → <list name>" when leaving
        // the normal price.
        _audit.Add(new AuditEntry(_clock.UtcNow, "sales.price_change", actor.UserId, by, actor.Terminal, "Lista de precios de la venta: " + before + " → " + name, null));
        await _uow.SaveChangesAsync(ct);
        return await ToDtoAsync(draft, ct);
    }

    // --- Nombres de lista ---------------------------------------------------------

    /// <summary>Valida una lista elegida (activa en la sede) y devuelve su nombre para la bitácora.</summary>
    internal async Task<string> PriceListNameAsync(Guid? listId, Guid? branchId, CancellationToken ct)
    {
        // A null list means the normal price and needs no lookup.
        if (listId is null)
        {
            return "Precio normal";
        }
        PriceList list = await _data.FirstOrDefaultAsync(_data.Query<PriceList>().Where(l => l.Id == listId.Value), ct)
            ?? throw AppException.NotFound("price_list.not_found", "La lista de precios no existe.");
        // Active and branch checks run only when a branch is given; without one any existing list
        // returns its name.
        if (branchId is not null && (!list.IsActive || !list.AppliesIn(branchId)))
        {
            throw AppException.Conflict("price_list.not_usable", "La lista " + list.Name + " no está activa en esta sede.");
        }
        return list.Name;
    }
}
