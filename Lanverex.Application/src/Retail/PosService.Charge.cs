namespace Lanverex.Application.Retail;

using System.Globalization;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Users;

public sealed partial class PosService
{
    /// <summary>
    /// Las listas de precios usables en la sucursal de la caja, para el selector de caja.
    /// </summary>
    public async Task<IReadOnlyList<PosPriceListDto>> PosPriceListsAsync(
        Actor actor, Guid? registerId, CancellationToken ct = default)
    {
        actor.Require("sales.create");
        var branchId = await _catalog.BranchOfRegisterAsync(registerId, ct);
        var lists = await _catalog.UsableListsAsync(branchId, ct);
        return lists.Select(l => new PosPriceListDto(l.Id, l.Name)).ToList();
    }

    /// <summary>
    /// Las tarifas de una línea de la venta: las listas usables en la sucursal de la caja,
    /// con el precio de esta presentación, marcando la lista que la venta tiene ahora.
    /// </summary>
    public async Task<IReadOnlyList<ListPriceDto>> LineListPricesAsync(
        Actor actor, Guid draftId, Guid lineId, CancellationToken ct = default)
    {
        var draft = await RequireDraftAsync(actor, draftId, ct);
        var line = draft.Lines.FirstOrDefault(l => l.Id == lineId)
            ?? throw AppException.NotFound("sale.line_not_found", "La línea ya no está en la venta.");
        var product = (await LoadLinesAsync(draft, ct)).Item2[line.ProductId];
        var presentation = product.Presentations.FirstOrDefault(p => p.Id == line.PresentationId);
        var branchId = await _catalog.BranchOfRegisterAsync(draft.RegisterId, ct);
        var options = await _catalog.PriceGridAsync(product, presentation, ct, branchId);
        // The current flag marks the list the sale uses now.
        return options.Select(p => new ListPriceDto(
            p.Item1, p.Item2, p.Item3, p.Item1 == draft.PriceListId, p.Item4,
            p.Item5)).ToList();
    }

    /// <summary>
    /// Deja esta venta a un lado, con un nombre para identificarla, y abre otra.
    /// La caja admite a lo sumo <c>MaxHeldSales</c> ventas en espera;
    /// al llegar al tope se rechaza con el código que manda a cobrar o retomar una.
    /// </summary>
    public async Task<DraftDto> HoldAsync(Actor actor, Guid draftId, HoldRequest r,
        CancellationToken ct = default)
    {
        var draft = await RequireDraftAsync(actor, draftId, ct);
        var max = (await _reference.BusinessAsync(ct)).MaxHeldSales;
        // A limit of zero or less means no limit.
        if (max > 0)
        {
            // The count covers every held sale on the register, whoever parked it. It runs before
            // authorization, so a full register is refused without asking for one.
            var held = await _data.CountAsync(
                _data.Query<SaleDraft>().Where(d => d.Status == DraftStatus.Held && d.RegisterId == draft.RegisterId),
                ct);
            if (held >= max)
                throw AppException.Conflict("sale.held_limit",
                    $"Esta caja ya tiene {held} {(held == 1 ? "venta" : "ventas")} en espera, el máximo permitido. Cobre o retome una antes de dejar otra.");
        }
        var authorizationId = await _guard.RequireAsync(
            actor, "sales.hold", r.AuthorizationId, "sales.held", ct);
        draft.Hold(r.Label, _clock.UtcNow);
        // Guard may return no authorization id; only an authorized hold is written to the audit
        // log.
        if (authorizationId is not null)
            _audit.Add(new AuditEntry(
                    _clock.UtcNow,
                    "sales.held",
                    actor.UserId,
                    authorizationId,
                    actor.Terminal,
                    $"{draft.Lines.Count} productos")
                .With(await DraftAuditAsync(draft, null, ct)));
        await _uow.SaveChangesAsync(ct);
        // After parking, the register always gets a draft to keep selling.
        return await GetOrCreateDraftAsync(actor, draft.RegisterId, ct);
    }

    /// <summary>
    /// Toma en este equipo una venta en curso. Si es de otro cajero exige autorización y
    /// queda en la bitácora; la venta pasa a espera y se retoma en la caja indicada.
    /// </summary>
    public async Task<DraftDto> TakeOverAsync(Actor actor, Guid draftId, Guid registerId,
        CancellationToken ct = default, Guid? authorizationId = null)
    {
        actor.Require("sales.create");
        var draft = await _data.FirstOrDefaultAsync(
            _data.Query<SaleDraft>().Where(d => d.Id == draftId && d.Status == DraftStatus.Active), ct)
            ?? throw AppException.NotFound("sale.draft_not_found", "La venta ya no existe: la cobraron o la vaciaron.");
        // The user's own draft on this same device is returned as is, with no hold and no audit.
        if (draft.UserId == actor.UserId && draft.TerminalId == actor.TerminalId)
            return await ToDtoAsync(draft, ct);
        // Only another cashier's draft needs authorization. The same user on a different device
        // takes it over directly.
        if (draft.UserId != actor.UserId)
            await AuthorizeTakeOverAsync(actor, draft, authorizationId, ct);
        // The draft is put on hold and saved first because ResumeAsync only finds held drafts.
        draft.Hold(null, _clock.UtcNow);
        await _uow.SaveChangesAsync(ct);
        return await ResumeAsync(actor, draft.Id, registerId, ct);
    }

    /// <summary>Pide autorización para tomar la venta de otro cajero y lo deja en la bitácora.</summary>
    private async Task AuthorizeTakeOverAsync(Actor actor, SaleDraft draft, Guid? authorizationId,
        CancellationToken ct)
    {
        var owner = await _data.FirstOrDefaultAsync(
            _data.Query<User>().Where(u => u.Id == draft.UserId).Select(u => u.DisplayName), ct)
            ?? "otro cajero";
        var authorizedBy = await _guard.RequireAsync(actor, "sales.clear", authorizationId,
            "Tomar la venta en curso de " + owner, ct);
        _audit.Add(new AuditEntry(_clock.UtcNow, DraftTakenOver, actor.UserId,
            authorizedBy, actor.Terminal,
            $"Venta en curso de {owner}: {draft.Lines.Count} {(draft.Lines.Count == 1 ? "producto" : "productos")}"));
    }

    /// <summary>
    /// La venta en curso del usuario en esta sesión: la de este equipo o, si no hay,
    /// una sin equipo, que queda asignada a este.
    /// </summary>
    private async Task<SaleDraft?> ActiveDraftOnDeviceAsync(Actor actor, Guid sessionId, CancellationToken ct)
    {
        var drafts = await _data.ListAsync(
            _data.Query<SaleDraft>().Where(d => d.CashSessionId == sessionId
                && d.UserId == actor.UserId && d.Status == DraftStatus.Active),
            ct);
        // A draft on this device comes first, then one with no device. Drafts bound to other
        // devices are left alone.
        var active = drafts.FirstOrDefault(d => d.TerminalId == actor.TerminalId)
            ?? drafts.FirstOrDefault(d => d.TerminalId == null);
        if (active is not null && active.TerminalId != actor.TerminalId)
        {
            // The claim on an unassigned draft is saved right away, so it stays bound to this
            // device.
            active.UseOnDevice(actor.TerminalId);
            await _uow.SaveChangesAsync(ct);
        }
        return active;
    }

    /// <summary>
    /// Retoma una venta en espera en este equipo. La venta en curso se descarta si está
    /// vacía; si tiene productos, queda en espera.
    /// </summary>
    public async Task<DraftDto> ResumeAsync(Actor actor, Guid heldId, Guid registerId,
        CancellationToken ct = default)
    {
        actor.Require("sales.create");
        var sessionId = (await OpenSessionForRegisterAsync(registerId, ct)).Id;
        var held = await _data.FirstOrDefaultAsync(
            _data.Query<SaleDraft>().Where(d => d.Id == heldId && d.Status == DraftStatus.Held), ct)
            ?? throw AppException.NotFound("sale.held_not_found", "La venta en espera ya no existe.");
        var current = await ActiveDraftOnDeviceAsync(actor, sessionId, ct);
        if (current is not null)
        {
            // This leaves at most one active draft for the user on this device. An empty draft is
            // deleted rather than held, so it takes no held slot.
            if (current.Lines.Count == 0)
                _data.Remove(current);
            else
                current.Hold(null, _clock.UtcNow);
        }
        // Resume moves the held sale to the target register, session and user. The device is then
        // set to this one.
        held.Resume(registerId, sessionId, actor.UserId, _clock.UtcNow);
        held.UseOnDevice(actor.TerminalId);
        // Held at an earlier rate, it comes back at today's, as the till's draft does.
        await RepriceAtTodaysRateAsync(held, ct);
        await _uow.SaveChangesAsync(ct);
        return await ToDtoAsync(held, ct);
    }

    /// <summary>
    /// Descarta la venta: borra el draft y sus líneas. Una venta con productos exige
    /// autorización y deja constancia en la bitácora de lo que se descartó.
    /// </summary>
    public async Task<DraftDto> CancelAsync(Actor actor, Guid draftId, Guid? authorizationId = null,
        CancellationToken ct = default)
    {
        var draft = await _data.FirstOrDefaultAsync(
            _data.Query<SaleDraft>().Where(d => d.Id == draftId), ct)
            ?? throw AppException.NotFound("sale.draft_not_found", "La venta ya no existe.");
        actor.Require("sales.create");
        var registerId = draft.RegisterId;
        Guid? numberAuthorizationId = null;
        // An empty draft is cancelled without authorization or an audit entry.
        if (draft.Lines.Count > 0)
        {
            numberAuthorizationId = await _guard.RequireAsync(actor, "sales.clear", authorizationId,
                "sales.draft_cancelled", ct);
            // Al abandonar una venta con productos queda rastro de qué se descartó,
            // quién lo autorizó y por cuánto.
            var dto = await ToDtoAsync(draft, ct);
            var items = dto.Lines.Select(l =>
                new AuditItem(l.Code, l.Name, l.Quantity, l.UnitPrice, l.Total)).ToList();
            _audit.Add(new AuditEntry(_clock.UtcNow, "sales.draft_cancelled", actor.UserId,
                    numberAuthorizationId,
                    actor.Terminal,
                    $"{draft.Lines.Count} productos por {dto.Total:N0}")
                .With(await DraftAuditAsync(draft, items, ct, dto.Total)));
        }
        var draftId2 = draft.Id;
        // Scale tickets tied to the draft are released before the draft is removed.
        await ReleaseScaleTicketsAsync(draftId2, null, ct);
        _data.Remove(draft);
        await _uow.SaveChangesAsync(ct);
        // Siempre queda un panel para seguir vendiendo en la misma caja.
        return await GetOrCreateDraftAsync(actor, registerId, ct);
    }

    /// <summary>
    /// Cobra el draft y descuenta inventario. Todo en una transacción.
    /// Con la misma clave de operación, un cobro ya hecho no se repite.
    /// </summary>
    public async Task<SaleDto> CheckoutAsync(Actor actor, Guid draftId, CheckoutRequest request,
        CancellationToken ct = default)
    {
        // If a sale already exists for this operation key, the draft that is still open is closed
        // and that sale is returned, so a retry never charges twice.
        if (request.OperationKey is { } key)
        {
            var existing = await _keys.FindAsync(key, ct);
            if (existing is { Kind: OperationKind.Sale, DocumentId: { } saleId })
            {
                await DropChargedDraftAsync(actor, draftId, saleId, ct);
                return await GetSaleAsync(saleId, ct);
            }
        }
        // Without a key, or when the key has no finished sale yet, the charge runs once under the
        // idempotency record. A later call with the key gets the stored sale back.
        return await _keys.RunOnceAsync(request.OperationKey, OperationKind.Sale, actor,
            () => CheckoutAsync(actor, draftId, request, null, ct),
            sale => sale.Id, ct,
            async id => await GetSaleAsync(id, ct));
    }

    /// <summary>
    /// El cobro en sí: arma la venta desde el borrador con sus precios, promociones y cupón, la
    /// paga, la sella, descuenta el inventario, emite el documento fiscal y cierra el borrador, todo
    /// en una transacción. Con <paramref name="offline"/> la venta ya se emitió sin conexión y se
    /// registra tal como salió: su número, su hora, su turno y sus descuentos.
    /// </summary>
    internal async Task<SaleDto> CheckoutAsync(Actor actor, Guid draftId, CheckoutRequest request,
        OfflineIssue? offline, CancellationToken ct)
    {
        var id = await _tx.RunAsync(async () =>
        {
            var draft = await RequireDraftAsync(actor, draftId, ct);
            if (draft.Status != DraftStatus.Active)
                throw AppException.Conflict("sale.held", "La venta está en espera; recupérela para cobrarla.");
            if (draft.Lines.Count == 0)
                throw new AppException(AppErrorKind.Validation, "sale.empty", "No hay productos en la venta.");
            var session = offline is null
                ? await _cash.RequireOpenAsync(draft.CashSessionId, ct)
                : await _data.FindAsync<Domain.Cash.CashSession>(offline.CashSessionId, ct)
                  ?? throw AppException.NotFound("cash.session_not_found", "Turno no encontrado.");
            var business = await _reference.BusinessAsync(ct);
            // «No vender sin la tasa del día»: con la tasa de un día anterior no se cobra (lo vendido sin conexión ya se emitió).
            if (offline is null && business.RequireCurrentRate && (await _reference.PriceConversionAsync(draft.PriceListId, ct)).IsStale)
                throw new AppException(AppErrorKind.Validation, "rate.stale",
                    "Los precios usan la tasa de un día anterior: cargue la de hoy en Configuración › Monedas y tasas.");
            if (offline is null) await RepriceAtTodaysRateAsync(draft, ct);
            var rounding = (await _reference.CountryAsync(ct)).Profile.Rounding;
            var customer = await _data.FindAsync<Domain.Customers.Customer>(draft.CustomerId, ct)
                ?? throw AppException.NotFound("customer.not_found", "Cliente no encontrado.");
            var (lines, products, taxes) = await LoadLinesAsync(draft, ct);
            var priced = offline is null ? await PriceAsync(draft, lines, products, taxes, ct) : AsCharged(lines, offline, rounding);
            var warehouseId = offline?.WarehouseId ?? session.WarehouseId ?? await _reference.SalesWarehouseIdAsync(session.BranchId, ct);

            // The electronic document takes its number from its own range, reserved before the
            // sale is written so a rejected buyer never uses up a consecutive.
            var electronic = offline is null && _fiscal.ModuleEnabled
                && (request.SendToDian == true || request.AsInvoice || await _fiscal.OnlyElectronicAsync(ct));
            var reserved = electronic ? await _fiscal.ReserveForSaleAsync(customer, request.AsInvoice, session.RegisterId, ct) : null;
            var number = offline?.Number ?? reserved?.Number ?? await _numbers.NextForBranchAsync(SeriesKind.Sale, session.BranchId, ct);

            var sale = new Sale(SaleKind.Sale, number, offline?.IssuedUtc ?? _clock.UtcNow, session.RegisterId, session.Id,
                offline?.CashierId ?? actor.UserId, offline?.CashierName ?? actor.DisplayName,
                customer.Id, customer.Name, customer.DocumentNumber);
            sale.SetSite(session.BranchId, warehouseId);
            sale.SetService(request.Tip, draft.WaiterId, draft.WaiterName, draft.DiningOrderId);
            if (offline is not null)
            {
                sale.SetOfflineSource(offline.SourceId);
                if (offline.AfterClose) sale.MarkAfterClose();
            }
            await SetSellerAsync(sale, request.SellerId, business, offline is not null, ct);
            await _reference.StampCurrenciesAsync(sale, draft.PriceListId, ct);

            // Lines keep the draft's order, so the priced lines match them by position.
            for (var i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                var p = products[l.ProductId];
                sale.AddLine(p, taxes[p.TaxRateId], l.Quantity, l.UnitPrice, priced.Calc.Lines[i], null, l.PresentationName,
                    l.Factor, l.Serials, null, l.Note, l.IsCourtesy, offline?.Lines[i].TaxPercent);
                sale.SetLinePromotion(i + 1, priced.Promo.Lines[i].Promotion);
            }
            if (priced.Coupon is { } coupon && priced.Promo.CouponMessage is null)
            {
                sale.SetCoupon(coupon.Code, priced.Promo.CouponDiscount);
                coupon.Redeem();
                _data.Add(new CouponRedemption(coupon.Id, sale.Id, customer.Id, priced.Promo.CouponDiscount, _clock.UtcNow));
            }

            // A swap: the products brought back are returned in the same operation and their value
            // pays part of the new sale.
            (Sale Original, Guid? OriginalPriceTypeId)? exchange = null;
            if (request.Exchange is { } ex)
            {
                var (ret, by) = await BuildReturnAsync(actor,
                    new ReturnRequest(ex.OriginalSaleId, ex.Reason, ex.Lines, PayMethod.Cash, ex.AuthorizationId, session.RegisterId),
                    session, ct);
                exchange = (ret, by);
            }
            await ValidatePaymentsAsync(sale, actor, offline is not null, priced.Calc.Total + sale.Tip, customer, business,
                request.Payments, exchange, ct);

            // Stock leaves the register's warehouse in base units; the line keeps the cost it
            // left at (per sale unit), with what its recipe options consumed.
            var soldOn = DateOnly.FromDateTime(_clock.ToLocal(sale.IssuedUtc, business.TimeZoneId));
            for (var i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                var p = products[l.ProductId];
                var baseQuantity = -l.Quantity * l.Factor;
                var cost = p.TrackStock || p.Kind == ProductKind.Kit && !p.ProducedInBatches
                    ? await RecordSaleStockAsync(p, warehouseId, baseQuantity, number, sale.Id, sale.UserId, l.SerialList,
                        new SerialSaleInfo(sale.Id, number, customer.Id, soldOn), MovementType.Sale, ct, occurredUtc: sale.IssuedUtc) * l.Factor
                    : p.Cost * l.Factor;
                if (!string.IsNullOrEmpty(l.Consumption))
                {
                    var (consumed, recorded) = await RecordConsumptionAsync(l.Consumption, warehouseId, baseQuantity, number,
                        sale.Id, sale.UserId, MovementType.Sale, ct);
                    cost += consumed * l.Factor;
                    sale.Lines.First(x => x.LineNo == i + 1).SetConsumption(recorded);
                }
                sale.SetLineCost(i + 1, cost);
            }
            // Sealed once the lines carry their cost: a sealed sale takes no more changes.
            sale.Seal(await AuthorizerAsync(draft, ct));

            var points = business.PointsFor(sale.Total);
            if (!customer.IsFinalConsumer && points > 0)
            {
                customer.EarnPoints(points);
                _data.Add(new Domain.Customers.LoyaltyMovement(customer.Id, LoyaltyMovementKind.Earn, points,
                    customer.LoyaltyPoints, sale.Id, sale.Number, _clock.UtcNow));
            }
            if (draft.DiningOrderId is { } orderId)
                await MarkOrderItemsPaidAsync(orderId, draft.DiningItems, sale.Id, ct);
            if (draft.QuoteId is { } quoteId
                && await _data.FirstOrDefaultAsync(_data.Query<Quote>().Where(q => q.Id == quoteId), ct) is { } quote)
                quote.MarkConverted(sale.Id, sale.Number);
            await CloseScaleTicketsAsync(draft, sale.Id, sale.Number, ct);
            if (electronic)
                await _fiscal.IssueForSaleAsync(sale, customer, request.AsInvoice, ct, reserved);

            _data.Add(sale);
            _data.Remove(draft);
            await QueueFiscalDeviceAsync(sale, ct);
            _audit.Add(new AuditEntry(_clock.UtcNow, "sales.checkout", actor.UserId, sale.AuthorizedById, actor.Terminal,
                    $"{sale.Number} por {sale.Total:N0}" + (offline is null ? "" : " (sin conexión)"))
                .With(AuditPlaces.Context(new AuditPlaces.Place(session.RegisterId, session.Id, session.BranchId),
                    sale.SellerId, sale.SellerName, sale.Total, sale.Number)));
            await _uow.SaveChangesAsync(ct);
            return sale.Id;
        }, ct);
        return await GetSaleAsync(id, ct);
    }

    /// <summary>
    /// «No vender sin la tasa del día»: las líneas puestas con la tasa de un día anterior pasan a la de hoy, como al
    /// cambiar de lista (<see cref="RepriceAsync"/>); un precio cambiado a mano se queda.
    /// </summary>
    private async Task RepriceAtTodaysRateAsync(SaleDraft draft, CancellationToken ct)
    {
        // A dining-order draft keeps the order's prices, as when the customer changes.
        if (!(await _reference.BusinessAsync(ct)).RequireCurrentRate || draft.DiningOrderId is not null) return;
        // A hand price leaves the list price it replaced behind, with or without an authorization.
        var byHand = draft.Lines.Where(l => l.UnitPrice != l.ListPrice).Select(l => (l.Id, l.UnitPrice, l.PriceAuthorizationId)).ToList();
        await RepriceAsync(draft, draft.PriceListId, ct);
        foreach (var (lineId, price, by) in byHand) draft.SetPrice(lineId, price, by, _clock.UtcNow);
    }

    /// <summary>
    /// Cierra la venta en curso que ya se había cobrado con la misma clave de operación,
    /// sin cobrarla otra vez.
    /// </summary>
    internal async Task DropChargedDraftAsync(Actor actor, Guid draftId, Guid saleId,
        CancellationToken ct)
    {
        var draft = await _data.FirstOrDefaultAsync(
            _data.Query<SaleDraft>().Where(d => d.Id == draftId && d.Status == DraftStatus.Active), ct);
        if (draft is null) return; // retry after a lost response: the draft was already emptied
        var number = await _data.FirstOrDefaultAsync(
            _data.Query<Sale>().Where(s => s.Id == saleId).Select(s => s.Number), ct);
        _data.Remove(draft);
        _audit.Add(new AuditEntry(_clock.UtcNow, ChargedDraftClosed, actor.UserId,
            null, actor.Terminal,
            $"La venta en curso con {draft.Lines.Count} productos ya se había cobrado como {number}: se cerró sin cobrarla otra vez"));
        await _uow.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Registra en inventario el consumo de una receta (entradas "producto|cantidad|costo"
    /// separadas por ';'). Devuelve el costo total y el consumo registrado con el costo real.
    /// </summary>
    internal async Task<(decimal Cost, string Recorded)> RecordConsumptionAsync(string consumption,
        Guid warehouseId, decimal signedBaseQuantity, string number, Guid documentId, Guid userId,
        MovementType type, CancellationToken ct)
    {
        var total = 0m;
        var recorded = new List<string>();
        foreach (var (productId, quantity, storedCost) in ParseConsumption(consumption))
        {
            var product = await _data.FirstOrDefaultAsync(
                _data.Query<Product>().Where(p => p.Id == productId), ct);
            // Unknown products are skipped, as are non-kit products without stock tracking.
            // Neither adds cost nor appears in the recorded string.
            if (product is null) continue;
            // A kit not produced in batches is not stocked itself: its stock is recorded through
            // RecordSaleStockAsync. The cost added is per one base unit: with signedBaseQuantity
            // -2, quantity 0.5 and unit cost 3, stock moves by -1 and total grows by 1.5.
            if (product.Kind == ProductKind.Kit && !product.ProducedInBatches)
            {
                var unitCost = await RecordSaleStockAsync(product, warehouseId, signedBaseQuantity * quantity,
                    number, documentId, userId, Array.Empty<string>(), null, type, ct, null, 0, null);
                total += unitCost * quantity;
                recorded.Add(string.Join('|', productId,
                    quantity.ToString(CultureInfo.InvariantCulture),
                    unitCost.ToString(CultureInfo.InvariantCulture)));
            }
            else if (product.TrackStock)
            {
                // Only positive quantities, which put stock back, carry a cost: the entry's stored
                // cost, or the product's cost when the entry has none. Zero or outgoing quantities
                // pass no cost and take the unit cost the inventory reports.
                decimal? cost = signedBaseQuantity > decimal.Zero ? storedCost ?? product.Cost : null;
                var result = await _inventory.RecordAsync(product, warehouseId, type,
                    signedBaseQuantity * quantity, null, number, documentId, "Opción del plato", userId, ct,
                    new StockOptions(null, null, null, null, cost, null, null, null, null));
                total += result.UnitCost * quantity;
                recorded.Add(string.Join('|', productId,
                    quantity.ToString(CultureInfo.InvariantCulture),
                    result.UnitCost.ToString(CultureInfo.InvariantCulture)));
            }
        }
        // The recorded string keeps the input format "product|quantity|cost" with the actual unit
        // cost, so ParseConsumption can read it back. Invariant culture keeps '.' as the decimal
        // separator whatever the server culture.
        return (total, string.Join(';', recorded));
    }

    /// <summary>El costo guardado de un consumo: cantidad por costo de cada insumo.</summary>
    private static decimal ConsumptionCost(string consumption) =>
        ParseConsumption(consumption).Sum(c => c.Quantity * c.Cost.GetValueOrDefault());

    /// <summary>Lee las entradas válidas de un consumo; el costo es opcional.</summary>
    private static IEnumerable<(Guid ProductId, decimal Quantity, decimal? Cost)> ParseConsumption(string consumption)
    {
        var inv = CultureInfo.InvariantCulture;
        // A null consumption reads as empty. Empty entries are dropped, and so is any entry whose
        // id or quantity does not parse, without an error.
        foreach (var entry in (consumption ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = entry.Split('|');
            if (parts.Length >= 2 && Guid.TryParse(parts[0], out var productId)
                && decimal.TryParse(parts[1], NumberStyles.Number, inv, out var quantity))
            {
                // The cost is null when the third field is absent or unparsable, and fields past
                // the third are ignored. ConsumptionCost counts a null cost as zero: "a|2|1.5;b|1"
                // costs 3.
                decimal? cost = parts.Length > 2
                    && decimal.TryParse(parts[2], NumberStyles.Number, inv, out var parsed)
                    ? parsed
                    : null;
                yield return (productId, quantity, cost);
            }
        }
    }
}
