/*
 * Corrects an already registered purchase by rebuilding it from a complete request and applying
 * the differences, all inside one transaction. GetSourceAsync turns the stored purchase back into
 * that request shape, so an editor can start from it. CorrectAsync groups the old and new lines
 * per product and compares the totals. It moves stock by the quantity difference, revalues the
 * cost layers and product cost when the unit cost changes, and reposts the supplier account when
 * the supplier, amount on account or due date change. It then applies the corrected document and
 * records a numbered PurchaseCorrection with before and after JSON snapshots, plus an audit entry.
 */
using System.Text.Json;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Correcting a registered PURCHASE: the corrected version replaces the original document,
/// the supplier account is reversed and posted again, a stock quantity change moves the
/// difference (a decrease may not make stock negative), and a changed unit cost REVALUES
/// the remaining cost layers and reprices the product. A voided purchase or one with
/// returns is not corrected.
/// </summary>
public sealed class PurchaseCorrectionService(
    IDataStore data, IUnitOfWork uow, ITransactionRunner tx, IAuditLog audit, IClock clock,
    AuthorizationGuard guard, InventoryService inventory)
{
    /// <summary>
    /// Used both as the action passed to the authorization guard and as the audit entry's action,
    /// so a correction's authorization and its log line share one key.
    /// </summary>
    public const string AuditCorrected = "purchases.corrected";

    /// <summary>
    /// Web defaults give the snapshot JSON camel-case property names.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json
        = new(JsonSerializerDefaults.Web);

    /// <summary>What the original purchase carries — the request is always the COMPLETE
    /// document, and this is where the editor's pre-loads come from.</summary>
    public async Task<PurchaseCorrectionSourceDto> GetSourceAsync(
        Actor actor, Guid purchaseId, CancellationToken ct = default)
    {
        // Site access is checked before loading; if the purchase does not exist,
        // RequirePurchaseAsync throws NotFound.
        await inventory.RequirePurchaseSiteAsync(actor, purchaseId, ct);
        var p = await RequirePurchaseAsync(purchaseId, ct);
        // Products are loaded in one query and keyed by id, so each line below can be resolved
        // without another query.
        var ids = p.Lines.Select(l => l.ProductId).ToList();
        var products = (await data.ListAsync(data.Query<Lanverex.Domain.Catalog.Product>()
                .Where(p => ids.Contains(p.Id)), ct))
                .ToDictionary(x => x.Id);
        // Finds the product presentation a line was bought in, matching both name and factor. It
        // returns null when the line has no presentation name or its product no longer exists, and
        // then the line is reported in base units.
        Lanverex.Domain.Catalog.ProductPresentation? Presentation(PurchaseEntryLine l)
        {
            if (l.PresentationName is null || !products.TryGetValue(l.ProductId, out var prod)) return null;
            return prod.Presentations.FirstOrDefault(
                pr => pr.Name == l.PresentationName && pr.Factor == l.Factor);
        }
        // Quantities and unit costs are given back in the units the line was entered in:
        // presentation quantity and cost when a presentation matched, base quantity and cost
        // otherwise. Liquor and sugary-drink taxes are stored as line amounts and are divided back
        // to per-unit values over that same quantity.
        return new PurchaseCorrectionSourceDto(p.Id, p.Number,
            new FullPurchaseRequest(
                p.SupplierId, p.SupplierName, p.SupplierTaxId,
                WarehouseId: p.WarehouseId, InvoiceReference: p.InvoiceReference, InvoiceDate: p.InvoiceDate, OnCredit: p.OnCredit, DueOn: p.DueOn,
                PaidWith: (PayMethod)p.PaidWith, Payments: p.EffectivePayments.Select(x => new PurchasePaymentDto((PayMethod)x.Method, x.Amount)).ToList(),
                VatAsCost: p.VatAsCost, PosTicket: p.PosTicket, Notes: p.Notes, PurchaseOrderId: p.PurchaseOrderId,
                Charges: p.Charges.Select(c => new PurchaseChargeInput(c.Description, c.Amount, c.TaxPercent, c.AddToCost)).ToList(),
                Lines: p.Lines.OrderBy(l => l.LineNo).Select(l => new FullPurchaseLineInput(
                    l.ProductId, (Presentation(l) is null ? l.Quantity : l.PresentationQuantity),
                    (Presentation(l) is null ? l.UnitCost : l.PresentationUnitCost),
                    l.LotNumber, l.ExpiresOn, l.Serials?.Length > 0
                        ? [.. l.Serials.Split(',', StringSplitOptions.RemoveEmptyEntries)] : null,
                    l.DiscountPercent, l.TaxPercent, null,
                    PerUnit(l.LiquorTax, (Presentation(l) is null ? l.Quantity : l.PresentationQuantity)),
                    PerUnit(l.SugaryDrinkTax, (Presentation(l) is null ? l.Quantity : l.PresentationQuantity)),
                    l.UltraProcessedTaxPercent, Presentation(l)?.Id)).ToList(),
                ManualRetentions: p.Retentions.Where(r => r.ConceptId == Guid.Empty).Select(r => new ManualRetentionInput(
                        (RetentionType)r.Kind, r.Name,
                        r.RatePercent, r.Base == (r.Kind == 2 ? p.TaxTotal : p.Subtotal) ? null : r.Base))
                    .ToList(),
                RetentionIds: p.Retentions.Where(r => r.ConceptId != Guid.Empty).Select(r => r.ConceptId).ToList()),
            [.. p.Lines.OrderBy(l => l.LineNo).Select(l =>
                products.TryGetValue(l.ProductId, out var prod)
                    ? new PurchaseSourceLineDto(prod.Id, prod.Code, prod.Name, prod.Unit,
                        prod.TracksLots, prod.TracksSerials, [.. prod.Presentations
                            .OrderBy(p => p.Factor).Select(p => new PosPresentationDto(p.Id,
                                p.Name, p.Factor, p.Price, p.Barcode, p.IsPurchaseDefault))])
                    : new PurchaseSourceLineDto(l.ProductId, l.ProductCode, l.ProductName, "UND",
                        false, false, null))],
            await BlockerAsync(p, ct), p.PurchaseOrderId is not null);
    }

    /// <summary>The corrections of a purchase, in order — the evidence the books show.</summary>
    public async Task<IReadOnlyList<PurchaseCorrectionDto>> ListAsync(
        Actor actor, Guid purchaseId, CancellationToken ct = default)
    {
        await inventory.RequirePurchaseSiteAsync(actor, purchaseId, ct);
        var rows = await data.ListAsync(data.Query<PurchaseCorrection>()
            .Where(c => c.PurchaseEntryId == purchaseId).OrderBy(c => c.Sequence), ct);
        var users = await inventory.UserNamesAsync(ct);
        // An unknown user id shows as an empty name, while an unknown authorizer shows as null.
        return [.. rows.Select(c => new PurchaseCorrectionDto(c.Sequence, c.OccurredUtc,
            users.GetValueOrDefault(c.UserId, ""),
            c.AuthorizedById is { } a ? users.GetValueOrDefault(a) : null, c.Reason, c.Summary))];
    }

    public async Task<PurchaseDto> CorrectAsync(Actor actor, Guid purchaseId,
        CorrectPurchaseRequest request, CancellationToken ct = default)
    {
        // The reason is checked before the transaction starts, so a missing reason costs no
        // authorization or database work.
        if (string.IsNullOrWhiteSpace(request.Reason))
            throw new AppException(AppErrorKind.Validation, "purchase.correct_reason", "Indique por qué se corrige la compra.");
        await tx.RunAsync(async () =>
        {
            // Requires the "purchases.returns" permission. The returned id is stored on the
            // correction and the audit entry as the authorizer.
            var authId = await guard.RequireAsync(actor, "purchases.returns",
                request.AuthorizationId, AuditCorrected, ct);

            var purchase = await RequirePurchaseAsync(purchaseId, ct);
            await inventory.RequirePurchaseSiteAsync(actor, purchaseId, ct);
            // A voided purchase or one with returns is refused here with the message BlockerAsync
            // built, the same one GetSourceAsync shows.
            var blocker = await BlockerAsync(purchase, ct);
            if (blocker is not null)
                throw AppException.Conflict("purchase.correct_returns", blocker);
            // The warehouse cannot change, so stock differences are always moved in the warehouse
            // the purchase originally entered.
            var warehouseId = purchase.WarehouseId
                ?? throw AppException.Conflict("purchase.correct_warehouse", "La compra no indica a qué bodega entró: no se puede corregir.");
            if (request.Purchase.WarehouseId is { } w && w != warehouseId)
                throw new AppException(AppErrorKind.Validation, "purchase.correct_warehouse", "La bodega de una compra no se corrige: devuelva la mercancía o haga un traslado.");

            // The request is recomposed with the original warehouse and purchase order, no
            // held-draft id, and the original number. This way the corrected entry's cost layers
            // and movements still match purchase.Number.
            var composed = await inventory.ComposePurchaseAsync(actor,
                request.Purchase with { WarehouseId = warehouseId, PurchaseOrderId = purchase.PurchaseOrderId, HeldId = null }, purchase.Number, ct);
            var corrected = composed.Entry;

            // Taken before ApplyCorrection, so it is the before image; the after image is taken at
            // 225.
            var snapshot = Snapshot(purchase);
            var changes = new List<string>();
            var when = clock.UtcNow;
            var note = "Corrección de compra: " + request.Reason.Trim();

            var oldTotals = Group(purchase);
            var newTotals = Group(corrected);
            // The union covers products that were removed (new total zero) and products that were
            // added (old total zero).
            var ids = oldTotals.Keys.Union(newTotals.Keys).ToList();
            var products = (await data.ListAsync(
                data.Query<Lanverex.Domain.Catalog.Product>().Where(p => ids.Contains(p.Id)), ct))
                .ToDictionary(p => p.Id);
            foreach (var id in ids)
            {
                var product = products[id];
                var oldTotal = oldTotals.GetValueOrDefault(id) ?? Totals.None;
                var newTotal = newTotals.GetValueOrDefault(id) ?? Totals.None;
                // For example, old lines of 10 units and new lines of 4 units give a delta of -6.
                var quantityDelta = newTotal.Quantity - oldTotal.Quantity;
                // tracked goods carry their identities IN the line (lot, expiry, serials): a
                // quantity change must say WHICH lot it adds or retires, and that is a return
                // or a new intake's business, not a correction's — refused with the lesson
                if ((product.TracksLots || product.TracksSerials)
                    && (quantityDelta != 0 || oldTotal.Tracking != newTotal.Tracking))
                    throw new AppException(AppErrorKind.Validation, "purchase.correct_tracked",
                        product.Name + " lleva lotes o series: en la corrección solo se cambia su costo. Para la cantidad haga una devolución o un ingreso.");
                // a purchase received against an order keeps the quantities that order received
                if (purchase.PurchaseOrderId is not null && quantityDelta != 0)
                    throw new AppException(AppErrorKind.Validation, "purchase.correct_order",
                        "La compra recibió una orden de compra: la cantidad de " + product.Name
                        + " no se corrige. Haga una devolución o reciba lo que falta.");
                // a decrease may not make stock negative in the purchase's warehouse
                if (quantityDelta < 0)
                {
                    // Stock is summed over the product's levels in the purchase's warehouse only.
                    // With a delta of -6 and 5 on hand, 6 > 5 and the correction is refused.
                    var available = (await data.ListAsync(data.Query<StockLevel>().Where(
                        s => s.ProductId == id && s.WarehouseId == warehouseId), ct)).Sum(s => s.Quantity);
                    if (-quantityDelta > available)
                        throw AppException.Conflict("purchase.correct_stock",
                            $"De {product.Name} hay {Math.Max(0, available):0.###} en la bodega: no se pueden quitar {-quantityDelta:0.###} de la compra.");
                }
                // a changed unit cost revalues the layers this purchase left and reprices the
                // product over everything on hand and in transit
                var oldUnit = oldTotal.Quantity > 0 ? oldTotal.Value / oldTotal.Quantity : 0;
                // When the new quantity is zero, the new unit falls back to the old one, so a
                // removed product triggers no revaluation.
                var newUnit = newTotal.Quantity > 0 ? newTotal.Value / newTotal.Quantity : oldUnit;
                // Unit costs are compared rounded to four decimals, so a change that only shows up
                // in rounding does not revalue anything.
                if (oldTotal.Quantity > 0 && newTotal.Quantity > 0
                    && Math.Round(newUnit, 4) != Math.Round(oldUnit, 4))
                {
                    var layers = await data.ListAsync(data.Query<CostLayer>().Where(l =>
                        l.ProductId == id && l.WarehouseId == warehouseId
                        && l.SourceDocument == purchase.Number && l.Remaining > 0), ct);
                    // Only units this purchase's layers still hold are revalued, capped at the
                    // purchase's original quantity.
                    var remaining = Math.Min(layers.Sum(l => l.Remaining), oldTotal.Quantity);
                    // Pending changes, such as movements recorded for earlier products in this
                    // loop, are flushed before the product is locked and its stock levels are
                    // read.
                    await uow.SaveChangesAsync(ct);
                    await data.LockAsync(product, ct);
                    var levels = await data.ListAsync(data.Query<StockLevel>()
                        .Where(s => s.ProductId == id), ct);
                    var onShelf = levels.Sum(s => s.Quantity);
                    var inTransit = await inventory.InTransitAsync(id, ct);
                    // The cost spreads over all on-hand stock in every warehouse plus stock in
                    // transit.
                    var floor = onShelf + inTransit;
                    var level = levels.FirstOrDefault(s => s.WarehouseId == warehouseId);
                    // Example: cost 10, 5 units remaining, unit cost from 10 to 12, floor 20 gives
                    // 10 + 5×2/20 = 10.5. No movement is recorded when nothing remains, the floor
                    // is zero, or the warehouse has no stock level.
                    if (remaining > 0 && floor > 0 && level is not null)
                        data.Add(StockMovement.RecordCostCorrection(product, level,
                            product.Cost + remaining * (newUnit - oldUnit) / floor, newUnit, when,
                            purchase.Number, purchase.Id, note, actor.UserId));
                    // The layers take the new unit cost even when no cost-correction movement was
                    // written.
                    foreach (var l in layers) l.Revalue(newUnit);
                    changes.Add($"{product.Name}: costo {oldUnit:N2} → {newUnit:N2}");
                }
                // An increase enters at the corrected average unit cost. A decrease leaves as a
                // return to the supplier valued at newUnit and referencing the purchase number.
                if (quantityDelta > 0)
                    await inventory.RecordAsync(product, purchase.WarehouseId!.Value,
                        MovementType.PurchaseCorrection, quantityDelta,
                        newTotal.Quantity > 0 ? newTotal.Value / newTotal.Quantity : null,
                        purchase.Number, purchase.Id, note, actor.UserId, ct);
                else if (quantityDelta < 0)
                    await inventory.RecordAsync(product, purchase.WarehouseId!.Value,
                        MovementType.PurchaseCorrection, quantityDelta,
                        null,
                        purchase.Number, purchase.Id, note, actor.UserId, ct,
                        new StockOptions(Return: new ReturnToSupplier(newUnit, purchase.Number)));
                if (quantityDelta != 0)
                    changes.Add($"{product.Name}: cantidad {oldTotal.Quantity:0.###} → {newTotal.Quantity:0.###}");
            }

            // Factors are read in line order and paired with request lines by position. Purchase
            // taxes are recorded per product only for products loaded above.
            var factors = corrected.Lines.OrderBy(l => l.LineNo).Select(l => l.Factor).ToList();
            for (var i = 0; i < request.Purchase.Lines.Count; i++)
                if (products.TryGetValue(request.Purchase.Lines[i].ProductId, out var taxed))
                    InventoryService.RecordPurchaseTaxes(taxed, request.Purchase.Lines[i], factors[i]);

            var oldOnAccount = purchase.OnAccount;
            var newOnAccount = corrected.OnAccount;
            // The supplier account is reposted only when supplier, amount on account or due date
            // differ. Example: on account 100 → 80 gives a Correction entry of 100 to the old
            // supplier and an Invoice entry of 80 to the new one. A zero amount on either side
            // skips that entry.
            if (purchase.SupplierId != corrected.SupplierId || oldOnAccount != newOnAccount
                || purchase.DueOn != corrected.DueOn)
            {
                if (oldOnAccount > 0 && purchase.SupplierId is { } oldSupplier)
                    data.Add(new SupplierAccountEntry(oldSupplier, when, SupplierEntryKind.Correction,
                        oldOnAccount, purchase.Number, purchase.Id,
                        purchase.InvoiceReference, null, actor.UserId));
                if (newOnAccount > 0 && corrected.SupplierId is { } newSupplier)
                    data.Add(new SupplierAccountEntry(newSupplier, when, SupplierEntryKind.Invoice,
                        newOnAccount, purchase.Number, purchase.Id,
                        corrected.InvoiceReference, corrected.DueOn, actor.UserId));
            }
            // Each differing header field adds one readable change to the summary. Product cost
            // and quantity changes were already added in the loop.
            if (purchase.SupplierName != corrected.SupplierName) changes.Add($"proveedor {purchase.SupplierName} → {corrected.SupplierName}");
            if (purchase.InvoiceReference != corrected.InvoiceReference) changes.Add($"factura {purchase.InvoiceReference ?? "—"} → {corrected.InvoiceReference ?? "—"}");
            if (purchase.OnCredit != corrected.OnCredit) changes.Add(corrected.OnCredit ? "pasó a crédito" : "pasó a contado");
            var oldPayment = PaymentText(purchase);
            var newPayment = PaymentText(corrected);
            if (oldPayment != newPayment) changes.Add($"pago {oldPayment} → {newPayment}");
            if (purchase.Total != corrected.Total) changes.Add($"total {purchase.Total:N0} → {corrected.Total:N0}");
            if (purchase.RetentionTotal != corrected.RetentionTotal) changes.Add($"retenciones {purchase.RetentionTotal:N0} → {corrected.RetentionTotal:N0}");
            if (purchase.Payable != corrected.Payable) changes.Add($"por pagar {purchase.Payable:N0} → {corrected.Payable:N0}");
            // With no recorded difference, the summary reads as a data-only correction.
            var summary = changes.Count == 0 ? "Datos de la compra" : string.Join("; ", changes);

            // The sequence is read before ApplyCorrection, so the first correction gets 1.
            var sequence = purchase.CorrectionCount + 1;
            purchase.ApplyCorrection(corrected, when);
            // Withholding vouchers are synced after the corrected retentions are applied to the
            // purchase.
            await inventory.SyncWithholdingVouchersAsync(purchase, actor.UserId, ct);
            data.Add(new PurchaseCorrection(purchase, sequence, when, request.Reason, summary,
                snapshot, Snapshot(purchase), actor.UserId, authId));
            audit.Add(new AuditEntry(when, AuditCorrected, actor.UserId, authId, actor.Terminal,
                $"{purchase.Number} corrección {sequence}: {request.Reason.Trim()} — {summary}"));
            // Everything in this transaction is saved at once; an exception at any step above
            // leaves nothing written by this run.
            await uow.SaveChangesAsync(ct);
            return purchase.Id;
        }, ct);
        // The result is re-read after the transaction finishes, so it reflects the saved corrected
        // purchase.
        return await inventory.GetPurchaseAsync(purchaseId, ct);
    }

    /// <summary>WHAT a purchase says per product — lines of one product may differ in
    /// discount or tax, so the comparison is of TOTALS: quantity, merchandise value, and the
    /// set of separately-trackable identities (a lot's code is a claim of identity).</summary>
    private sealed record Totals(decimal Quantity, decimal Value, string Tracking)
    { public static readonly Totals None = new(0, 0, ""); }

    /// <summary>
    /// Example: lines of 3 at 10 and 2 at 15 give quantity 5, value 60 and an average of 12.
    /// NetUnitCost is used when positive, UnitCost otherwise. Tracking joins "lot:serials" per line
    /// in line order, so reordering or changing lots or serials changes it.
    /// </summary>
    private static Dictionary<Guid, Totals> Group(PurchaseEntry p)
        => p.Lines.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => new Totals(
            g.Sum(l => l.Quantity),
            g.Sum(l => l.Quantity * (l.NetUnitCost > 0 ? l.NetUnitCost : l.UnitCost)),
            string.Join("|", g.OrderBy(l => l.LineNo).Select(l => l.LotNumber + ":" + l.Serials))));

    // a voided purchase, or one with returns, is not corrected
    private async Task<string?> BlockerAsync(PurchaseEntry p, CancellationToken ct)
    {
        // Annulment is checked first, so a voided purchase reports being voided even if it also
        // has returns.
        var kinds = await data.ListAsync(data.Query<PurchaseReturn>()
            .Where(r => r.PurchaseEntryId == p.Id).Select(r => r.Kind), ct);
        if (kinds.Contains(PurchaseReturnKind.Annulment))
            return $"La compra {p.Number} está anulada.";
        if (kinds.Contains(PurchaseReturnKind.Return))
            return $"La compra {p.Number} tiene devoluciones: corríjala con otra devolución o con una nota crédito del proveedor.";
        return null;
    }

    private async Task<PurchaseEntry> RequirePurchaseAsync(Guid id, CancellationToken ct)
        => await data.FirstOrDefaultAsync(data.Query<PurchaseEntry>().Where(p => p.Id == id), ct)
           ?? throw AppException.NotFound("purchase.not_found", "Compra no encontrada.");

    /// <summary>
    /// Example: cash 50 and 100 on account with 30 paid by advances gives "Efectivo 50 + Crédito
    /// 70". No credit part is added when advances cover the whole amount on account.
    /// </summary>
    private static string PaymentText(PurchaseEntry p)
        => string.Join(" + ", p.EffectivePayments.Select(x => $"{PaymentName(x.Method)} {x.Amount:N0}")
            .Concat(p.OnAccount - p.PaidWithAdvances > 0
                ? [$"Crédito {(p.OnAccount - p.PaidWithAdvances):N0}"] : []));

    /// <summary>
    /// Any method not listed is shown as "Otro".
    /// </summary>
    private static string PaymentName(PaymentMethod m) => m switch
    {
        PaymentMethod.Cash => "Efectivo", PaymentMethod.Card => "Tarjeta",
        PaymentMethod.Transfer => "Transferencia", PaymentMethod.Advance => "Anticipo", _ => "Otro",
    };

    /// <summary>
    /// A zero quantity yields 0 instead of dividing. Example: 10 over 3 gives 3.3333.
    /// </summary>
    private static decimal PerUnit(decimal amount, decimal quantity)
        => quantity == 0 ? 0 : Math.Round(amount / quantity, 4);

    /// <summary>THE WHOLE DOCUMENT as it stands — header, totals, charges, retentions and
    /// every line — kept with each correction as its before and after image.</summary>
    private static string Snapshot(PurchaseEntry p)
        => System.Text.Json.JsonSerializer.Serialize(new
        {
            p.SupplierName, p.SupplierTaxId, p.InvoiceReference, p.InvoiceDate, p.Notes,
            p.OnCredit, p.DueOn, p.PaidWith, p.EffectivePayments, p.VatAsCost, p.PosTicket,
            p.Subtotal, p.DiscountTotal, p.ChargesTotal, p.TaxTotal, p.AdditionalTaxTotal,
            p.RetentionTotal, p.Total, p.Payable,
            p.Charges, p.Retentions,
            Lines = p.Lines.OrderBy(l => l.LineNo).Select(l => new
            {
                l.LineNo, l.ProductCode, l.ProductName, l.Quantity, l.UnitCost,
                l.DiscountPercent, l.TaxPercent, l.TaxAmount, l.NetUnitCost, l.LotNumber, l.Serials,
            }),
        }, Json);
}
