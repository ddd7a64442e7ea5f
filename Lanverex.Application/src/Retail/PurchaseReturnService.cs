/*
 * Records stock returns to a supplier against one purchase, full annulments of a purchase, and
 * supplier credit notes without products, each as its own PurchaseReturn document. Earlier returns
 * of the same purchase drive two things: per-line caps (quantity, base, tax, additional taxes,
 * serials) and the remaining document totals. GetReturnableAsync uses those caps, together with
 * stock and in-stock serials in the purchase's warehouse, to show what can still go back.
 * CreateAsync repeats the same checks inside one transaction, then writes negative stock
 * movements, computes retention, settles, compensates through a supplier account entry or a cash
 * movement, audits and saves. CreateCreditNoteAsync shares that closing sequence from settlement
 * onward but skips inventory.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>
/// Devoluciones a proveedor, y anulación de una compra entera (que es una devolución
/// de todo). Reversa lo que la compra hizo, sin tocar compra ni abono: una relación
/// propia (<see cref="PurchaseReturn"/>) queda entre las dos.
/// </summary>
public sealed class PurchaseReturnService(
    IDataStore data,
    IUnitOfWork uow,
    ITransactionRunner tx,
    INumberAllocator numbers,
    IAuditLog audit,
    IClock clock,
    AuthorizationGuard guard,
    InventoryService inventory,
    SiteScope sites)
{
    /// <summary>
    /// The same action key is passed to the authorization guard and written on every audit entry of
    /// this service.
    /// </summary>
    public const string AuditReturn = "purchases.return";

    /// <summary>Devoluciones y notas crédito; <paramref name="creditNotes"/> deja solo unas u otras.</summary>
    public async Task<IReadOnlyList<PurchaseReturnDto>> ListAsync(
        Actor actor, string? search, DateOnly? from, DateOnly? to,
        CancellationToken ct = default, bool? creditNotes = null)
    {
        // The actor's site scope narrows the query before any other filter is applied.
        var scope = await sites.ForAsync(actor, ct);
        var query = scope.Of(data.Query<PurchaseReturn>());

        // When the flag is null, both kinds are listed. True keeps only credit notes and false
        // excludes them.
        if (creditNotes is { } onlyCreditNotes)
            query = onlyCreditNotes ? query.Where(r => r.Kind == PurchaseReturnKind.CreditNote)
                                    : query.Where(r => r.Kind != PurchaseReturnKind.CreditNote);

        // The lower bound is inclusive from midnight UTC of the given day.
        if (from is { } f) query = query.Where(r => r.OccurredUtc >= f.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc));
        // The upper bound is exclusive at midnight of the following day, so every document on the
        // `to` day itself is included.
        if (to is { } t) query = query.Where(r => r.OccurredUtc < t.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc));
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term is trimmed and uppercased once, then matched as a substring against the
            // document number, the purchase number, the supplier name and the supplier's
            // credit-note reference.
            var s = search.Trim().ToUpperInvariant();
            query = query.Where(r => r.Number.Contains(s)
                || (r.PurchaseNumber != null && r.PurchaseNumber.Contains(s))
                || r.SupplierName.Contains(s)
                || (r.SupplierCreditNote != null && r.SupplierCreditNote.Contains(s)));
        }

        // Newest documents come first and at most 500 rows are returned.
        var rows = await data.ListAsync(query.OrderByDescending(r => r.OccurredUtc).Take(500), ct);
        return await ToDtosAsync(rows, ct);
    }

    public async Task<PurchaseReturnDto> GetAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        // The document is loaded before the scope check, so an unknown id fails as not found
        // whatever the actor's sites are.
        var dto = await GetAsync(id, ct);

        // La devolución puede ser de otra bodega distinta a la de la compra, pero
        // igual afecta el inventario de una: se decide por el documento mismo.
        var scope = await sites.ForAsync(actor, ct);
        // Only actors restricted to some sites are checked. A document with a warehouse needs
        // access to that warehouse, and one without a warehouse needs whole-business access.
        if (!scope.IsAll)
        {
            var wh = await data.FirstOrDefaultAsync(data.Query<PurchaseReturn>()
                .Where(r => r.Id == id).Select(r => r.WarehouseId), ct);
            if (wh is { } w) await sites.RequireWarehouseAsync(actor, w, ct);
            else await sites.RequireWholeBusinessAsync(actor, "Una nota crédito sin compra", ct);
        }
        return dto;
    }

    /// <summary>
    /// Unscoped lookup, also used to reload a document right after it is created.
    /// </summary>
    public async Task<PurchaseReturnDto> GetAsync(Guid id, CancellationToken ct = default)
    {
        var r = await data.FirstOrDefaultAsync(data.Query<PurchaseReturn>().Where(r => r.Id == id), ct)
            ?? throw AppException.NotFound("purchase_return.not_found", "Devolución no encontrada.");
        return (await ToDtosAsync([r], ct))[0];
    }

    /// <summary>
    /// Formats the series' next number without allocating it, so the value shown can differ from
    /// the one NextAsync hands out later. Returns an empty string when no purchase-return series
    /// exists.
    /// </summary>
    public async Task<string> PeekNumberAsync(CancellationToken ct = default)
    {
        var series = await data.FirstOrDefaultAsync(data.Query<DocumentSeries>()
            .Where(s => s.Kind == SeriesKind.PurchaseReturn), ct);
        return series is null ? "" : series.Format(series.NextNumber);
    }

    /// <summary>
    /// Lo que le queda por devolver de una compra: cuánto va en cada línea, cuánto ya
    /// se devolvió, y cuánto se puede devolver de verdad (sin pasar de lo que la
    /// bodega todavía tiene).
    /// </summary>
    public async Task<ReturnablePurchaseDto> GetReturnableAsync(
        Actor actor, Guid purchaseId, CancellationToken ct = default)
    {
        var purchase = await RequirePurchaseAsync(purchaseId, ct);
        // The actor must be allowed at the purchase's site before anything about it is revealed.
        await inventory.RequirePurchaseSiteAsync(actor, purchase.Id, ct);
        var previous = await PreviousAsync(purchase.Id, ct);
        var returned = ReturnedByLine(previous);
        var products = await ProductsAsync(purchase, ct);
        var stock = await StockAsync(purchase, ct);
        // Todas las unidades que ESTA compra dejó en este momento y que siguen ahí:
        // las que ya devolvieron no. Una serie no se devuelve dos veces aunque otra
        // línea la registre.
        var serials = await AvailableSerialsAsync(purchase, ct);
        // Supplier balance is the sum of the signed account entries. A purchase with no supplier
        // shows 0.
        decimal balance = purchase.SupplierId is { } sid
            ? (await data.ListAsync(data.Query<SupplierAccountEntry>().Where(e => e.SupplierId == sid), ct)).Sum(e => e.Signed)
            : 0m;
        string? warehouse = purchase.WarehouseId is { } w
            ? (await data.FirstOrDefaultAsync(data.Query<Warehouse>().Where(x => x.Id == w), ct))?.Name
            : null;
        // Retention rates are passed to the caller so it can preview retention on a partial
        // return.
        var (chargeRate, taxRate) = RetentionRates(purchase);
        // Once any annulment exists, every line becomes unavailable and the message explains why.
        var annulled = previous.Any(r => r.Kind == PurchaseReturnKind.Annulment);

        var lines = purchase.Lines.OrderBy(l => l.LineNo).Select(l =>
        {
            // Lines never returned use the shared zero record.
            var done = returned.GetValueOrDefault(l.LineNo) ?? Returned.None;
            // Products with no stock rows in the warehouse count as 0 on hand.
            var stocked = stock.GetValueOrDefault(l.ProductId);
            var tracked = products.TryGetValue(l.ProductId, out var p) && p.TracksSerials;
            // Only serials from this line that are still in stock in the warehouse are offered.
            var remaining = (l.Serials ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Where(s => serials.Contains((l.ProductId, s))).ToList();

            // Available is what is still outstanding, capped by stock and never negative. Example:
            // bought 10, returned 3, on hand 5 gives min(7, 5) = 5; on hand −2 gives 0.
            var available = annulled ? 0m : Math.Max(0, Math.Min(l.Quantity - done.Quantity, stocked));
            // Serial-tracked lines are further capped by how many of their serials are still
            // available.
            if (tracked) available = Math.Min(available, remaining.Count);

            // Unit cost falls back to UnitCost when NetUnitCost is not positive. Unit total, tax
            // and additional taxes are per-unit values rounded to 4 decimals.
            return new ReturnableLineDto(l.LineNo, l.ProductId, l.ProductCode, l.ProductName,
                l.Quantity, done.Quantity, stocked, available,
                l.NetUnitCost > 0 ? l.NetUnitCost : l.UnitCost, l.TaxPercent,
                Unit(l.Total, l.Quantity), Unit(l.TaxAmount, l.Quantity),
                Unit(l.AdditionalTaxes, l.Quantity), l.LotNumber, tracked, remaining);
        }).ToList();

        // The first line whose outstanding quantity exceeds what can be returned drives the hint
        // that only a partial return is possible, which is also what an annulment would hit.
        var tight = annulled ? null
            : lines.FirstOrDefault(l => l.Purchased - l.Returned > l.Available);

        // Remaining value is subtotal plus charges, tax and additional taxes, minus retentions,
        // each net of earlier documents.
        var rest = Remaining(purchase, previous);
        return new ReturnablePurchaseDto(
            purchase.Id, purchase.Number, purchase.OccurredUtc,
            purchase.SupplierId, purchase.SupplierName, purchase.InvoiceReference,
            purchase.OnCredit, warehouse, balance, chargeRate, taxRate, lines,
            annulled, annulled ? "La compra ya está anulada."
                : tight is null ? null
                : $"De {tight.Name} quedan {tight.Purchased - tight.Returned:0.###} por devolver y solo {tight.Available:0.###} se pueden devolver: haga una devolución parcial.",
            rest.Charges,
            rest.Subtotal + rest.Charges + rest.Tax + rest.Additional - rest.Retentions);
    }

    public async Task<PurchaseReturnDto> CreateAsync(
        Actor actor, CreatePurchaseReturnRequest request, CancellationToken ct = default)
    {
        // An annulment ignores the request lines and returns everything still outstanding.
        var annul = request.Kind == ReturnKind.Annulment;
        // Kind CreditNote is refused here and must go through CreateCreditNoteAsync.
        if (request.Kind == ReturnKind.CreditNote)
            throw new AppException(AppErrorKind.Validation, "purchase_return.kind",
                "La nota crédito sin productos se registra como nota crédito.");

        // A partial return needs at least one line with a positive quantity.
        if (!annul && (request.Lines.Count == 0 || request.Lines.All(l => l.Quantity <= 0)))
            throw new AppException(AppErrorKind.Validation, "purchase_return.empty",
                "Indique qué productos se devuelven.");

        // All checks and writes run in one transaction. The saved document is reloaded outside it,
        // through the unscoped GetAsync.
        var id = await tx.RunAsync(async () =>
        {
            // The guard enforces the permission and yields the authorizer's id, which is stored on
            // the document and the audit entry.
            var authorizedBy = await guard.RequireAsync(actor, "purchases.returns", request.AuthorizationId,
                AuditReturn, ct);

            var purchase = await RequirePurchaseAsync(request.PurchaseId, ct);
            await inventory.RequirePurchaseSiteAsync(actor, purchase.Id, ct);
            // Stock is taken out of the purchase's warehouse, so a purchase without one cannot be
            // returned.
            if (purchase.WarehouseId is not { } storeId)
                throw AppException.Conflict("purchase_return.warehouse",
                    "La compra no indica a qué bodega entró: no se puede devolver.");

            // Lo ya devuelto de esta compra: el de línea, para cada producto, y el
            // valor de la devolución entera contra el total de la compra. La nota
            // ajusta al redondeo, igual que en la compra: la última se lleva el resto.
            var previous = await PreviousAsync(purchase.Id, ct);
            // An annulled purchase accepts no further returns.
            if (previous.Any(r => r.Kind == PurchaseReturnKind.Annulment))
                throw AppException.Conflict("purchase_return.annulled", $"La compra {purchase.Number} ya está anulada.");
            var returned = ReturnedByLine(previous);
            var products = await ProductsAsync(purchase, ct);

            // For an annulment, each line asks for its outstanding quantity, and serial-tracked
            // lines carry their unreturned serials. Lines already fully returned drop out.
            var requested = annul
                ? purchase.Lines.Select(l => new PurchaseReturnLineInput(l.LineNo,
                    l.Quantity - (returned.GetValueOrDefault(l.LineNo) ?? Returned.None).Quantity,
                    products[l.ProductId].TracksSerials
                        ? RemainingSerials(l, previous) : null))
                    .Where(i => i.Quantity > 0).ToList()
                : request.Lines.Where(l => l.Quantity > 0)
                    // Una misma línea no se puede devolver dos veces junta: la segunda
                    // pasaría del tope que se descontó a la primera. Lo hace el
                    // renglón de la compra, uno solo por producto; dos renglones
                    // (dos costos, dos series) se devuelven uno a la vez.
                    .GroupBy(l => l.LineNo).Select(g => g.First()).ToList();

            // The document number is allocated inside the transaction, together with the writes
            // that use it.
            var returnNumber = await numbers.NextAsync(SeriesKind.PurchaseReturn, ct);
            var now = clock.UtcNow;
            // The document is created before its lines so that each stock movement can reference
            // doc.Id.
            var doc = new PurchaseReturn(returnNumber, now, purchase,
                annul ? PurchaseReturnKind.Annulment : PurchaseReturnKind.Return,
                (PurchaseReturnReason)request.Reason, request.Notes, request.SupplierCreditNote, actor.UserId);

            foreach (var input in requested)
            {
                // A line number not found on the purchase is rejected.
                var line = purchase.Lines.FirstOrDefault(l => l.LineNo == input.LineNo)
                    ?? throw new AppException(AppErrorKind.Validation, "purchase_return.line",
                        $"La línea {input.LineNo} no existe en la compra.");
                var product = products[line.ProductId];
                var alreadyReturned = returned.GetValueOrDefault(line.LineNo) ?? Returned.None;

                // Example: line quantity 10 with 4 already returned leaves 6. Asking for 7 fails.
                var left = line.Quantity - alreadyReturned.Quantity;
                if (input.Quantity > left)
                    throw new AppException(AppErrorKind.Validation, "purchase_return.too_much",
                        $"De {line.ProductName} solo quedan {left:0.###} por devolver de esta compra.");
                // Products without fractional quantities must be returned in whole units, so 2.5
                // is refused.
                if (!product.AllowsFraction && input.Quantity != Math.Floor(input.Quantity))
                    throw new AppException(AppErrorKind.Validation, "purchase_return.fraction",
                        $"{line.ProductName} se devuelve por unidades enteras.");

                // Solo se devuelve lo que la bodega de la compra todavía tiene; otra
                // bodega del negocio no sirve.
                var onHand = await data.ListAsync(data.Query<StockLevel>()
                    .Where(s => s.ProductId == line.ProductId && s.WarehouseId == storeId)
                    .Select(s => s.Quantity), ct);
                // Stock rows for the product in the purchase's warehouse are summed. The message
                // clamps a negative sum to 0 for display only.
                var stocked = onHand.Sum();

                // An annulment gets its own error code and a message that suggests a partial
                // return instead.
                if (input.Quantity > stocked)
                    throw AppException.Conflict(
                        annul ? "purchase_return.annul_stock" : "purchase_return.stock",
                        annul
                            ? $"No se puede anular la compra: de {line.ProductName} hay {Math.Max(0, stocked):0.###} en la bodega y faltan {input.Quantity:0.###} por devolver. Haga una devolución parcial."
                            : $"De {line.ProductName} hay {Math.Max(0, stocked):0.###} en la bodega de la compra: no se puede devolver {input.Quantity:0.###}.");

                decimal lineTotal, lineTax, lineAdditional;
                if (input.Quantity == left)
                {
                    // Última parte, o la línea entera: se lleva todo lo que falta del
                    // documento. Así varias devoluciones parciales cierran el valor de
                    // la línea al centavo, sin que el redondeo descuadre la nota;
                    // además cubre el valor 0 de lo que llegó como obsequio.
                    lineTotal = line.Total - alreadyReturned.Base;
                    lineTax = line.TaxAmount - alreadyReturned.Tax;
                    lineAdditional = line.AdditionalTaxes - alreadyReturned.Additional;
                }
                else
                {
                    // Partial amounts are rounded to 2 decimals, half away from zero. Example: 3
                    // units totalling 100.00, returning 1 gives 33.33. Returning the other 2 later
                    // takes the branch above: 100.00 − 33.33 = 66.67.
                    var ratio = input.Quantity / line.Quantity;
                    lineTotal = Math.Round(line.Total * ratio, 2, MidpointRounding.AwayFromZero);
                    lineTax = Math.Round(line.TaxAmount * ratio, 2, MidpointRounding.AwayFromZero);
                    lineAdditional = Math.Round(line.AdditionalTaxes * ratio, 2, MidpointRounding.AwayFromZero);
                }

                // Serials are trimmed and uppercased, blanks are dropped and duplicates removed
                // before counting.
                var net = (input.Serials ?? []).Select(s => s.Trim().ToUpperInvariant());
                var series = net.Where(s => s.Length > 0).Distinct().ToList();
                if (product.TracksSerials)
                {
                    // The purchase line's serials are split on commas as stored, without trimming
                    // or case changes.
                    var bought = (line.Serials ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
                    // Exactly one serial per unit is required. Example: returning 3 units needs 3
                    // distinct serials.
                    if (series.Count != input.Quantity)
                        throw new AppException(AppErrorKind.Validation, "purchase_return.serials",
                            $"Indique las {input.Quantity:0} serie(s) de {line.ProductName} que se devuelven.");
                    // Every given serial must appear on this purchase line.
                    var foreign = series.FirstOrDefault(s => !bought.Contains(s));
                    if (foreign != null)
                        throw new AppException(AppErrorKind.Validation, "purchase_return.serial_foreign",
                            $"La serie {foreign} no llegó en esta compra.");
                }

                // The lot is looked up by product and lot number. If none matches, the movement
                // goes out without a lot.
                Guid? lotId = null;
                if (product.TracksLots && line.LotNumber is { } lotNumber)
                {
                    var lot = await data.FirstOrDefaultAsync(data.Query<Lot>()
                        .Where(l => l.ProductId == product.Id && l.Number == lotNumber), ct);
                    lotId = lot?.Id;
                }

                // The line added to the document supplies the unit cost that the stock movement
                // records for the supplier return.
                var movement = doc.AddLine(line, input.Quantity, lineTotal, lineTax, lineAdditional,
                    series.Count > 0 ? string.Join(',', series) : null);

                // The quantity goes out as a negative movement with no entry cost, tied to the
                // return's number and id.
                await inventory.RecordAsync(product, storeId, MovementType.PurchaseReturn,
                    -input.Quantity, entryCost: null, documentNumber: returnNumber, documentId: doc.Id,
                    reason: $"Devolución a {purchase.SupplierName}",
                    userId: actor.UserId, ct: ct,
                    options: new StockOptions(null, null, lotId, series.Count > 0 ? series : null,
                        null, null, null, new ReturnToSupplier(movement.UnitCost, purchase.Number), null));
            }

            (decimal, decimal, decimal, decimal)? totals = null;
            decimal retention;
            // An annulment takes the purchase's remaining totals and retention directly, so the
            // document closes to the cent. A partial return passes no totals to Settle.
            if (annul)
            {
                // Lo que falta del documento, no calculado sobre la devolución.
                var remaining = Remaining(purchase, previous);
                totals = (remaining.Subtotal, remaining.Charges, remaining.Tax, remaining.Additional);
                retention = remaining.Retentions;
            }
            else
            {
                // Las retenciones se quedan a favor de la empresa: al proveedor no se le
                // devuelve el impuesto que no se le pagó.
                var (chargeRate2, taxRate2) = RetentionRates(purchase);
                // Example: base retentions 25 on a subtotal of 1000 give a rate of 0.025, and tax
                // retentions 30 on tax of 200 give 0.15. Returning base 200 and tax 40 retains 5 +
                // 6 = 11.00.
                var baseRetention = doc.Lines.Sum(l => l.Base) * chargeRate2;
                var taxRetention = doc.Lines.Sum(l => l.Tax) * taxRate2;
                retention = Math.Round(baseRetention + taxRetention, 2, MidpointRounding.AwayFromZero);
            }

            // A cash session is resolved only for cash settlement.
            var sessionId = await SessionForAsync(request.Settlement, request.RegisterId, ct);
            // Settle must run before Compensate, which reads the settlement, total and cash
            // session from the document.
            doc.Settle(retention, (PurchaseReturnSettlement)request.Settlement, sessionId, request.Reference, authorizedBy, totals);
            Compensate(actor, doc);
            data.Add(doc);
            audit.Add(new Domain.Auditing.AuditEntry(clock.UtcNow, AuditReturn, actor.UserId, authorizedBy, actor.Terminal,
                $"{returnNumber} {(annul ? "anula" : "sobre")} {purchase.Number} ({doc.SupplierName}) por {doc.Total:N0}: {ReasonLabel(doc.Reason)}{(doc.Notes is null ? "" : " — " + doc.Notes)}"));
            // A single save covers the document, its stock movements, the compensation entry and
            // the audit entry.
            await uow.SaveChangesAsync(ct);
            return doc.Id;
        }, ct);

        return await GetAsync(id, ct);
    }

    /// <summary>
    /// Nota crédito del proveedor sin productos: un descuento posterior. Descuenta la
    /// cuenta por pagar —o la caja, al contado— del proveedor; no toca inventario.
    /// </summary>
    public async Task<PurchaseReturnDto> CreateCreditNoteAsync(
        Actor actor, CreateSupplierCreditNoteRequest request, CancellationToken ct = default)
    {
        var id = await tx.RunAsync(async () =>
        {
            var authorizedBy = await guard.RequireAsync(actor, "purchases.returns", request.AuthorizationId,
                AuditReturn, ct);

            // An unknown supplier fails before any number is allocated.
            var supplier = await data.FirstOrDefaultAsync(data.Query<Supplier>()
                .Where(s => s.Id == request.SupplierId), ct)
                ?? throw AppException.NotFound("supplier.not_found", "Proveedor no encontrado.");

            // A note tied to a purchase is checked against the purchase's site. One without a
            // purchase needs whole-business access.
            PurchaseEntry? purchase = request.PurchaseId is { } pid
                ? await RequirePurchaseAsync(pid, ct) : null;
            if (purchase is not null) await inventory.RequirePurchaseSiteAsync(actor, purchase.Id, ct);
            else await sites.RequireWholeBusinessAsync(actor, "Una nota crédito sin compra", ct);

            // Zero or negative values are refused.
            if (request.Base <= 0)
                throw new AppException(AppErrorKind.Validation, "credit_note.base",
                    "El valor de la nota crédito debe ser mayor que cero.");
            // Tax is derived from the base and rounded to 2 decimals, half away from zero.
            // Example: 333.33 at 19 gives 63.3327, stored as 63.33.
            var tax = Math.Round(request.Base * request.TaxPercent / 100m,
                2, MidpointRounding.AwayFromZero);

            var number = await numbers.NextAsync(SeriesKind.PurchaseReturn, ct);
            var doc = PurchaseReturn.CreditNote(number, clock.UtcNow, supplier, purchase, (CreditNoteConcept)request.Concept,
                request.Notes, request.SupplierCreditNote, request.Base, request.TaxPercent, tax, actor.UserId);

            var sessionId = await SessionForAsync(request.Settlement, request.RegisterId, ct);
            // Credit notes carry no retention and no precomputed totals.
            doc.Settle(0m, (PurchaseReturnSettlement)request.Settlement, sessionId, request.Reference, authorizedBy, null);
            Compensate(actor, doc);
            data.Add(doc);
            audit.Add(new Domain.Auditing.AuditEntry(clock.UtcNow, AuditReturn, actor.UserId, authorizedBy, actor.Terminal,
                $"{number} nota crédito {doc.SupplierCreditNote} de {doc.SupplierName}{(purchase is null ? "" : $" sobre {purchase.Number}")} por {doc.Total:N0}: {ConceptLabel(doc.Concept!.Value)}"));
            await uow.SaveChangesAsync(ct);
            return doc.Id;
        }, ct);

        return await GetAsync(id, ct);
    }

    /// <summary>El turno de la caja si la nota sale en efectivo; si no, ninguno.</summary>
    private async Task<Guid?> SessionForAsync(ReturnSettlement settlement, Guid? registerId, CancellationToken ct)
    {
        // Settlements other than cash have no session.
        if (settlement != ReturnSettlement.Cash) return null;
        if (registerId is not { } rid)
            throw new AppException(AppErrorKind.Validation, "purchase_return.register",
                "Indique a qué caja entra el efectivo.");
        var session = await data.FirstOrDefaultAsync(data.Query<CashSession>()
            .Where(s => s.RegisterId == rid && s.Status == CashSessionStatus.Open), ct);
        // A cash register without an open session is a conflict. The caller must choose another
        // register or open a session.
        return session?.Id ?? throw AppException.Conflict("cash.no_session",
            "Esa caja no tiene un turno abierto. Elija otra o abra el turno.");
    }

    /// <summary>Abona el valor de la nota a la cuenta del proveedor o lo entra a la caja.</summary>
    private void Compensate(Actor actor, PurchaseReturn doc)
    {
        // Account settlement credits the supplier's payable with the document total and needs a
        // supplier id. Cash settlement records money coming into the session. Any other settlement
        // adds nothing here.
        switch (doc.Settlement)
        {
            case PurchaseReturnSettlement.Account:
                data.Add(new SupplierAccountEntry(doc.SupplierId!.Value, clock.UtcNow, SupplierEntryKind.Return,
                    doc.Total, doc.Number, doc.Id, doc.SupplierCreditNote, null, actor.UserId));
                return;
            case PurchaseReturnSettlement.Cash:
                data.Add(new CashMovement(doc.CashSessionId!.Value, CashMovementType.In, doc.Total,
                    $"{(doc.Kind == PurchaseReturnKind.CreditNote ? "Nota crédito de" : "Devolución a")} proveedor {doc.SupplierName} ({doc.Number})",
                    actor.UserId, actor.DisplayName, clock.UtcNow, true));
                return;
        }
    }

    // ------------------------------------------------------------------ auxiliares

    private async Task<List<PurchaseReturn>> PreviousAsync(Guid purchaseId, CancellationToken ct) =>
        await data.ListAsync(data.Query<PurchaseReturn>().Where(r => r.PurchaseEntryId == purchaseId), ct);

    /// <summary>
    /// Sums quantity and values per purchase line number across all earlier documents of the
    /// purchase. Lines with no earlier return are absent from the dictionary.
    /// </summary>
    private static Dictionary<int, Returned> ReturnedByLine(IEnumerable<PurchaseReturn> previous) =>
        previous.SelectMany(r => r.Lines).GroupBy(l => l.PurchaseLineNo)
            .ToDictionary(g => g.Key, g => new Returned(
                g.Sum(l => l.Quantity), g.Sum(l => l.Base),
                g.Sum(l => l.Tax), g.Sum(l => l.AdditionalTaxes)));

    /// <summary>Lo que le queda por devolver del documento, por suma exacta.</summary>
    private static Totals Remaining(PurchaseEntry p, IReadOnlyList<PurchaseReturn> previous) =>
        new(p.Subtotal - previous.Sum(r => r.Subtotal),
            p.ChargesTotal - previous.Sum(r => r.ChargesTotal),
            p.TaxTotal - previous.Sum(r => r.TaxTotal),
            p.AdditionalTaxTotal - previous.Sum(r => r.AdditionalTaxTotal),
            p.RetentionTotal - previous.Sum(r => r.RetentionTotal));

    /// <summary>Las series de la línea que no se han devuelto.</summary>
    private static IReadOnlyList<string> RemainingSerials(
        PurchaseEntryLine line, IEnumerable<PurchaseReturn> previous)
    {
        // Serials listed on earlier return lines for the same purchase line are removed from the
        // line's own list, comparing the stored strings.
        var gone = previous.SelectMany(r => r.Lines)
            .Where(l => l.PurchaseLineNo == line.LineNo)
            .SelectMany(l => (l.Serials ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)).ToHashSet();
        return (line.Serials ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Where(s => !gone.Contains(s)).ToList();
    }

    /// <summary>
    /// Missing purchases fail as not found.
    /// </summary>
    private async Task<PurchaseEntry> RequirePurchaseAsync(Guid id, CancellationToken ct) =>
        await data.FirstOrDefaultAsync(data.Query<PurchaseEntry>().Where(p => p.Id == id), ct)
        ?? throw AppException.NotFound("purchase.not_found", "Compra no encontrada.");

    private async Task<Dictionary<Guid, Product>> ProductsAsync(PurchaseEntry purchase, CancellationToken ct)
    {
        // Product ids are made distinct so each product is fetched once.
        var ids = purchase.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await data.ListAsync(data.Query<Product>().Where(p => ids.Contains(p.Id)), ct);
        return products.ToDictionary(p => p.Id);
    }

    /// <summary>
    /// Lo que cada producto tiene en la bodega de la compra: tope de la devolución
    /// (no se devuelve lo que ya no está) y contexto al comprador.
    /// </summary>
    private async Task<Dictionary<Guid, decimal>> StockAsync(PurchaseEntry purchase, CancellationToken ct)
    {
        var productIds = purchase.Lines.Select(l => l.ProductId).Distinct().ToList();
        var rows = await data.ListAsync(data.Query<StockLevel>()
            .Where(s => productIds.Contains(s.ProductId) && s.WarehouseId == purchase.WarehouseId), ct);
        // Quantities are summed per product. Products without rows in the warehouse are left out
        // of the result.
        return rows.GroupBy(s => s.ProductId).ToDictionary(g => g.Key, g => g.Sum(s => s.Quantity));
    }

    /// <summary>
    /// Las unidades con serie que esta compra dejó en la bodega y siguen ahí: las que
    /// ya se devolvieron salen. Así un mismo listado sirve para elegir lo que falta y
    /// nunca deja volver una serie dos veces ni una que no llegó en esta compra.
    /// </summary>
    private async Task<HashSet<(Guid ProductId, string Serial)>> AvailableSerialsAsync(
        PurchaseEntry purchase, CancellationToken ct)
    {
        // Only lines that carry serials count as tracked. With none, the query is skipped and an
        // empty set returned.
        var tracked = purchase.Lines.Where(l => l.Serials is not null)
            .Select(l => l.ProductId).Distinct().ToList();
        if (tracked.Count == 0) return [];
        var rows = await data.ListAsync(data.Query<SerialItem>()
            .Where(s => tracked.Contains(s.ProductId) && s.WarehouseId == purchase.WarehouseId
                && s.Status == SerialStatus.InStock)
            .Select(s => new { s.ProductId, s.Serial }), ct);
        // Pairs of product and serial are used, so the same serial text under two products stays
        // distinct.
        return rows.Select(i => (i.ProductId, i.Serial)).ToHashSet();
    }

    /// <summary>Qué parte de la base y qué parte del impuesto de la compra se retuvo.</summary>
    private static (decimal ChargeRate, decimal TaxRate) RetentionRates(PurchaseEntry p)
    {
        // Retentions with Kind 2 count against tax and all others against the base. Each rate is 0
        // when its denominator is not positive.
        var onTax = p.Retentions.Where(r => r.Kind == 2).Sum(r => r.Amount);
        var onBase = p.Retentions.Sum(r => r.Amount) - onTax;
        return (p.Subtotal > 0 ? onBase / p.Subtotal : 0,
                p.TaxTotal > 0 ? onTax / p.TaxTotal : 0);
    }

    /// <summary>
    /// Zero quantity yields 0 instead of dividing. Otherwise the result keeps 4 decimals with the
    /// default to-even rounding.
    /// </summary>
    private static decimal Unit(decimal amount, decimal quantity) =>
        quantity == 0 ? 0 : Math.Round(amount / quantity, 4);

    /// <summary>
    /// Spanish labels used in the audit text. Any other value reads as "otro motivo".
    /// </summary>
    public static string ReasonLabel(PurchaseReturnReason reason) => reason switch
    {
        PurchaseReturnReason.Damaged => "mercancía averiada",
        PurchaseReturnReason.Expired => "vencida",
        PurchaseReturnReason.OrderError => "error de pedido",
        PurchaseReturnReason.Surplus => "sobrante",
        _ => "otro motivo",
    };

    /// <summary>
    /// Spanish concept labels for the credit-note audit text, with "otro concepto" for any other
    /// value.
    /// </summary>
    public static string ConceptLabel(CreditNoteConcept concept) => concept switch
    {
        CreditNoteConcept.EarlyPayment => "descuento condicionado por pronto pago",
        CreditNoteConcept.Rebate => "descuento condicionado por volumen o metas (rebate)",
        CreditNoteConcept.ConditionalDiscount => "otro descuento condicionado",
        CreditNoteConcept.CommercialDiscount => "descuento comercial posterior",
        CreditNoteConcept.PriceAdjustment => "ajuste de precio",
        _ => "otro concepto",
    };

    /// <summary>
    /// User names and all warehouses are loaded once per call. An unknown creator shows as an empty
    /// string, and an unknown authorizer or warehouse as null.
    /// </summary>
    private async Task<IReadOnlyList<PurchaseReturnDto>> ToDtosAsync(IReadOnlyList<PurchaseReturn> list, CancellationToken ct)
    {
        var users = await inventory.UserNamesAsync(ct);
        var warehouses = (await data.ListAsync(data.Query<Warehouse>(), ct)).ToDictionary(w => w.Id, w => w.Name);
        return list.Select(r => new PurchaseReturnDto(
            r.Id, r.Number, r.OccurredUtc, r.PurchaseEntryId, r.PurchaseNumber, r.SupplierId,
            r.SupplierName, r.SupplierTaxId, (ReturnReason)r.Reason, r.Notes, r.SupplierCreditNote,
            r.Subtotal, r.TaxTotal, r.AdditionalTaxTotal, r.RetentionTotal, r.Total,
            (ReturnSettlement)r.Settlement, r.Reference, users.GetValueOrDefault(r.UserId, ""),
            r.AuthorizedById is { } a ? users.GetValueOrDefault(a) : null,
            r.WarehouseId is { } w ? warehouses.GetValueOrDefault(w) : null,
            r.Lines.OrderBy(l => l.LineNo).Select(l => new PurchaseReturnLineDto(
                l.LineNo, l.ProductCode, l.ProductName, l.Quantity, l.UnitCost,
                l.Base, l.TaxPercent, l.Tax, l.AdditionalTaxes,
                l.LotNumber, l.Serials)).ToList(),
            (ReturnKind)r.Kind, r.Concept is { } c ? (CreditConcept)c : null, r.ChargesTotal, r.TaxPercent)).ToList();
    }

    /// <summary>Lo ya devuelto de un producto, por línea de la compra.</summary>
    private sealed record Returned(decimal Quantity, decimal Base, decimal Tax, decimal Additional)
    {
        /// <summary>
        /// Shared zero used for lines that have no earlier returns.
        /// </summary>
        public static readonly Returned None = new(0, 0, 0, 0);
    }

    /// <summary>Saldo de valor que queda de un documento tras sus devoluciones.</summary>
    private sealed record Totals(decimal Subtotal, decimal Charges, decimal Tax,
        decimal Additional, decimal Retentions);
}
