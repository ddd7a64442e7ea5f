/*
 * Handles quotes and orders, layaways and customer account payments for the retail register. Each
 * change runs inside tx.RunAsync and saves once with an audit entry; the public method then reads
 * the document back after the transaction to return a fresh DTO. Quotes come either from a draft
 * or straight from sheet lines priced with the register's calculator, and a saved quote can be
 * loaded back into a draft. A layaway takes stock out when created and collects payments. It then
 * either becomes a sale at zero balance, or is cancelled with a refund and its stock returned.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class CommercialService(
    IDataStore data, IUnitOfWork uow, ITransactionRunner tx, INumberAllocator numbers, IAuditLog audit,
    IClock clock, AuthorizationGuard guard, ReferenceData reference, CatalogService catalog, PosService pos,
    InventoryService inventory)
{
    /// <summary>Guarda una cotización o presupuesto a partir del borrador de la hoja de
    /// productos, dentro de una sola transacción, y devuelve el documento guardado.</summary>
    public async Task<QuoteDto> SaveQuoteFromDraftAsync(Actor actor, Guid draftId,
        SaveQuoteRequest r, CancellationToken ct = default)
    {
        // The save runs inside one transaction, and the read-back happens after that transaction
        // returns.
        var id = await tx.RunAsync(() => SaveQuoteAsync(actor, draftId, r, ct), ct);
        return await GetQuoteAsync(id, ct);
    }

    /// <summary>Cotización rápida a partir de las líneas de la hoja, sin pasar por un
    /// borrador: valida los descuentos, asigna el número y guarda el documento en una
    /// sola transacción.</summary>
    public async Task<QuoteDto> CreateQuoteAsync(Actor actor, SaveQuoteSheetRequest r,
        CancellationToken ct = default)
    {
        // All validation runs before the transaction. The permission depends on the type, and any
        // discount above zero also needs sales.discount. Example: a 10 % line discount on a quote
        // needs both sales.quotes and sales.discount.
        actor.Require(QuotePermission(r.Type));
        if (r.Lines.Count == 0)
            throw new AppException(AppErrorKind.Validation, "quote.empty", "No hay productos para cotizar.");
        if (r.Lines.Any(l => l.DiscountPercent is < 0 or > 100) || r.TotalDiscountPercent is < 0 or > 100)
            throw new AppException(AppErrorKind.Validation, "quote.discount", "Los descuentos deben estar entre 0 y 100 %.");
        if (r.Lines.Any(l => l.DiscountPercent > 0) || r.TotalDiscountPercent > 0)
            actor.Require("sales.discount");

        var id = await tx.RunAsync(async () =>
        {
            var customer = await RequireCustomerAsync(r.CustomerId, ct);
            // Orders need a real customer; quotes may go to the final consumer.
            if (r.Type == QuoteType.Order && customer.IsFinalConsumer)
                throw AppException.Conflict("quote.customer_required", "Para un pedido asigne el cliente (F3).");
            var business = await reference.BusinessAsync(ct);
            var branch = await reference.DefaultBranchAsync(ct);
            // Orders and quotes draw their numbers from separate series.
            var number = await numbers.NextAsync(r.Type == QuoteType.Order ? SeriesKind.Order : SeriesKind.Quote, ct);
            // When no date is given, a quote is valid for 15 days from the business's today and an
            // order has no expiry date.
            var quote = new Quote((QuoteKind)r.Type, number, clock.UtcNow, customer.Id, customer.Name, customer.DocumentNumber,
                r.ValidUntil ?? (r.Type == QuoteType.Quote ? (DateOnly?)Today(business).AddDays(15) : null),
                r.Notes, actor.UserId, actor.DisplayName, branch.Id);
            // Sheet lines are priced from the customer's list unless a price is typed, and
            // calculated with the register's formulas and the country's rounding.
            var ids = r.Lines.Select(l => l.ProductId).Distinct().ToList();
            // Products are loaded once for all lines; a line whose product is missing throws
            // NotFound in the loop below.
            var products = (await data.ListAsync(data.Query<Product>().Where(p => ids.Contains(p.Id)), ct)).ToDictionary(p => p.Id);
            var taxes = (await data.ListAsync(data.Query<TaxRate>(), ct)).ToDictionary(t => t.Id);
            var list = await catalog.EffectivePriceListAsync(r.CustomerId, null, ct);
            var calcLines = new List<CalcLine>();
            foreach (var l in r.Lines)
            {
                var product = products.GetValueOrDefault(l.ProductId)
                    ?? throw AppException.NotFound("product.not_found", "Producto no encontrado.");
                // A typed unit price wins; otherwise the price comes from the customer's effective
                // price list. The tax percent comes from the product's tax rate.
                calcLines.Add(new CalcLine(l.Quantity, l.UnitPrice ?? await catalog.SalePriceAsync(product, null, list, ct),
                    l.DiscountPercent > 0 ? new Discount(DiscountKind.Percent, l.DiscountPercent) : Discount.None,
                    taxes[product.TaxRateId].Percent));
            }
            var total = r.TotalDiscountPercent > 0 ? new Discount(DiscountKind.Percent, r.TotalDiscountPercent) : Discount.None;
            // Totals come from SaleCalculator with the country's rounding, and the code reads
            // calc.Lines by the same index i as calcLines and r.Lines.
            var calc = SaleCalculator.Calculate(calcLines, total, (await reference.CountryAsync(ct)).Profile.Rounding);
            quote.SetLines(r.Lines.Select((l, i) =>
            {
                var product = products[l.ProductId];
                // Line numbers start at 1 and follow the order of the request.
                return new DocumentLine(quote.Id, i + 1, product.Id, product.Code, product.Name, product.Unit, null, 1,
                    l.Quantity, calcLines[i].UnitPrice, calcLines[i].LineDiscount.Kind, calcLines[i].LineDiscount.Value,
                    calcLines[i].TaxPercent, calc.Lines[i]);
            }).ToList(), total);
            data.Add(quote);

            audit.Add(new AuditEntry(clock.UtcNow, "document.saved", actor.UserId, null, actor.Terminal,
                $"Se guardó {quote.Kind} {number}.", null));
            await uow.SaveChangesAsync(ct);
            return quote.Id;
        }, ct);
        return await GetQuoteAsync(id, ct);
    }

    /// <summary>Precio de venta efectivo de un producto para un cliente (según su lista
    /// de precios) y el porcentaje de impuesto del producto. Consulta de solo lectura.</summary>
    public async Task<CustomerPriceDto> GetCustomerPriceAsync(Guid productId, Guid? customerId,
        CancellationToken ct = default)
    {
        var product = await data.FirstOrDefaultAsync(data.Query<Product>().Where(p => p.Id == productId), ct)
            ?? throw AppException.NotFound("product.not_found", "Producto no encontrado.");
        var list = await catalog.EffectivePriceListAsync(customerId, null, ct);
        var tax = await data.FirstOrDefaultAsync(data.Query<TaxRate>().Where(t => t.Id == product.TaxRateId), ct);
        var price = await catalog.SalePriceAsync(product, null, list, ct);
        // A product whose tax rate is not found reports 0 %.
        return new CustomerPriceDto(product.Id, price, tax?.Percent ?? 0);
    }

    public async Task<IReadOnlyList<QuoteDto>> GetQuotesAsync(bool openOnly, string? search,
        QuoteType? type = null, CancellationToken ct = default, DateOnly? from = null, DateOnly? to = null, int take = 300)
    {
        var q = data.Query<Quote>();
        if (openOnly) q = q.Where(x => x.Status == QuoteStatus.Open);
        if (type is { } t)
        {
            var kind = (QuoteKind)t;
            q = q.Where(x => x.Kind == kind);
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The search text is trimmed, upper-cased and matched as a substring of the number or
            // the customer name.
            search = search.Trim().ToUpperInvariant();
            q = q.Where(x => x.Number.Contains(search) || x.CustomerName.Contains(search));
        }
        var (fu, tu) = await DocumentPeriod.UtcAsync(clock, reference, from, to, ct);
        // Open quotes are always listed; the date range only limits closed ones.
        if (fu.HasValue) q = q.Where(x => x.Status == QuoteStatus.Open || x.CreatedUtc >= fu);
        if (tu.HasValue) q = q.Where(x => x.Status == QuoteStatus.Open || x.CreatedUtc < tu);
        var business = await reference.BusinessAsync(ct);
        // Newest first, at most take rows (300 by default), applied after all filters.
        var rows = await data.ListAsync(q.OrderByDescending(x => x.CreatedUtc).Take(take), ct);
        return rows.Select(x => ToDto(x, Today(business))).ToList();
    }

    public async Task<QuoteDto> GetQuoteAsync(Guid id, CancellationToken ct = default)
    {
        var quote = await RequireQuoteAsync(id, ct);
        var business = await reference.BusinessAsync(ct);
        return ToDto(quote, Today(business));
    }

    /// <summary>Carga un documento guardado en su borrador: pasa a ser el trabajo actual
    /// (cliente, líneas, totales e impuesto) para cerrar la venta o editarlo.</summary>
    public async Task<DraftDto> LoadQuoteAsync(Actor actor, Guid draftId, Guid quoteId, CancellationToken ct = default)
        => await LoadDocumentAsync(actor, draftId, await RequireQuoteAsync(quoteId, ct), ct);

    /// <summary>Vacía el borrador y pone en él el cliente, las líneas (precio, presentación y
    /// descuentos) del documento, y lo enlaza al documento.</summary>
    private async Task<DraftDto> LoadDocumentAsync(Actor actor, Guid draftId, Quote quote, CancellationToken ct)
    {
        // Checked before the draft is touched, so a closed document leaves the draft unchanged.
        if (quote.Status != QuoteStatus.Open)
            throw AppException.Conflict("quote.closed", "El documento ya fue convertido o anulado.");
        var draft = await pos.RequireDraftAsync(actor, draftId, ct);
        var now = clock.UtcNow;
        // The draft is emptied line by line first, so the document replaces the draft's content
        // instead of adding to it.
        foreach (var old in draft.Lines.ToList()) draft.RemoveLine(old.Id, now);
        draft.SetCustomer(quote.CustomerId, now);
        foreach (var line in quote.Lines.OrderBy(l => l.LineNo))
        {
            var product = await data.FirstOrDefaultAsync(data.Query<Product>().Where(p => p.Id == line.ProductId), ct)
                ?? throw AppException.NotFound("product.not_found", $"{line.ProductName} ya no existe.");
            var presentation = line.PresentationId is Guid pid
                ? await data.FirstOrDefaultAsync(data.Query<ProductPresentation>().Where(p => p.Id == pid), ct) : null;
            // Lines keep the document's stored price instead of being repriced, and group: false
            // keeps each document line as its own draft line.
            var added = draft.AddProduct(product, line.Quantity, line.UnitPrice, now, presentation, group: false);
            if (line.DiscountKind != DiscountKind.None)
                draft.SetLineDiscount(added.Id, new Discount(line.DiscountKind, line.DiscountValue), null, now);
        }
        // The total discount is always set from the document, so it replaces whatever total
        // discount the draft had.
        draft.SetTotalDiscount(new Discount(quote.TotalDiscountKind, quote.TotalDiscountValue), null, now);
        draft.LinkQuote(quote.Id);
        await uow.SaveChangesAsync(ct);
        return await pos.ToDtoAsync(draft, ct);
    }

    /// <summary>Anula un presupuesto/cotización.</summary>
    public async Task<QuoteDto> CancelQuoteAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        await tx.RunAsync(async () =>
        {
            var quote = await RequireQuoteAsync(id, ct);
            quote.Cancel();
            audit.Add(new AuditEntry(clock.UtcNow, "document.cancelled", actor.UserId, null, actor.Terminal,
                $"{quote.Number}: anulado.", null));
            await uow.SaveChangesAsync(ct);
            // RunAsync needs a result, and this 0 is discarded.
            return 0;
        }, ct);
        return await GetQuoteAsync(id, ct);
    }

    /// <summary>
    /// Orders need sales.orders; every other type needs sales.quotes.
    /// </summary>
    private static string QuotePermission(QuoteType type) =>
        type == QuoteType.Order ? "sales.orders" : "sales.quotes";

    // -------------------------------------------------------------- Layaways --

    /// <summary>Crea un apartado a partir del borrador: descuenta inventario sin cerrar
    /// la venta; el cliente paga en abonos y al liquidar se convierte en una venta.</summary>
    public async Task<LayawayDto> CreateLayawayFromDraftAsync(Actor actor, Guid draftId, CreateLayawayRequest r,
        CancellationToken ct = default)
    {
        actor.Require("sales.layaways");
        var id = await tx.RunAsync(async () =>
            await CreateLayawayAsync(actor, draftId, r, ct), ct);
        return await GetLayawayAsync(id, ct);
    }

    /// <summary>Convierte el borrador en apartado: el inventario reservado sale de la bodega
    /// (series incluidas) y el primer abono, si lo hay, abre el saldo.</summary>
    private async Task<Guid> CreateLayawayAsync(Actor actor, Guid draftId, CreateLayawayRequest r, CancellationToken ct)
    {
        var draft = await pos.RequireDraftAsync(actor, draftId, ct);
        // An empty draft or a final-consumer customer fails here, before any stock moves.
        if (draft.Lines.Count == 0) throw new AppException(AppErrorKind.Validation, "layaway.empty", "No hay productos para apartar.");
        var customer = await RequireCustomerAsync(draft.CustomerId, ct);
        if (customer.IsFinalConsumer) throw AppException.Conflict("layaway.customer_required", "Para apartar asigne el cliente (F3).");
        var (lines, products, _) = await pos.LoadLinesAsync(draft, ct);
        // Serial-tracked products must have exactly one scanned serial per unit, checked before any stock moves.
        if (lines.Any(l => products[l.ProductId].TracksSerials && l.SerialList.Count != l.Quantity))
            throw new AppException(AppErrorKind.Validation, "serial.missing", "Escanee las series de los productos que las controlan.");
        // Stock leaves the warehouse linked to the draft's register.
        var warehouse = await reference.WarehouseForRegisterAsync(draft.RegisterId, ct);
        var number = await numbers.NextAsync(SeriesKind.Layaway, ct);
        var layaway = new Layaway(number, clock.UtcNow, customer.Id, customer.Name, customer.DocumentNumber, r.DueOn, warehouse, actor.UserId);
        layaway.SetLines(await SnapshotLinesAsync(draft, layaway.Id, ct));
        // Each line moves its quantity times its Factor out of the register's warehouse, serials
        // recorded against this layaway's number and customer.
        var serialInfo = new SerialSaleInfo(layaway.Id, number, customer.Id, Today(await reference.BusinessAsync(ct)));
        // Example: 2 of a presentation with Factor 12 records −24 units under LayawayReserve, the
        // movement type CancelLayawayAsync later looks up to return the stock.
        foreach (var l in lines)
            await pos.RecordSaleStockAsync(products[l.ProductId], warehouse, -l.Quantity * l.Factor, number, layaway.Id,
                actor.UserId, l.SerialList, serialInfo, MovementType.LayawayReserve, ct);
        // The layaway, the draft's removal and the optional first payment go in one save.
        data.Add(layaway);
        data.Remove(draft);
        // The first payment, when present, is received against the layaway and added through
        // AddPayment before the single save.
        if (r.FirstPayment is { } first)
            await ReceiveAsync(actor, first, ReceiptPurpose.LayawayPayment, customer.Id, layaway.Id, number, ct, layaway.AddPayment);
        await uow.SaveChangesAsync(ct);
        return layaway.Id;
    }

    public async Task<IReadOnlyList<LayawayDto>> GetLayawaysAsync(bool openOnly, string? search,
        CancellationToken ct = default, LayawayStage? stage = null, DateOnly? from = null, DateOnly? to = null,
        int take = 300)
    {
        // The search and the date range are shared with the counts, so the list and the counts see
        // the same set.
        var q = await LayawayQueryAsync(search, from, to, ct);
        if (openOnly) q = q.Where(x => x.Status == LayawayStatus.Open);
        // The same stages Stage paints, written over the stored columns so the filter runs in the query.
        if (stage is { } s) q = s switch
        {
            LayawayStage.Done => q.Where(x => x.Status == LayawayStatus.Completed),
            LayawayStage.Cancelled => q.Where(x => x.Status == LayawayStatus.Cancelled),
            LayawayStage.Due => q.Where(x => x.Status == LayawayStatus.Open && x.Total > x.Paid),
            _ => q.Where(x => x.Status == LayawayStatus.Open && x.Total <= x.Paid),
        };
        var rows = await data.ListAsync(q.OrderByDescending(x => x.CreatedUtc).Take(take), ct);
        var out2 = new List<LayawayDto>(rows.Count);
        // Each row is mapped by its own ToDtoAsync call, one after another.
        foreach (var layaway in rows) out2.Add(await ToDtoAsync(layaway, ct));
        return out2;
    }

    /// <summary>Cuentas del listado de apartados: cuántos hay por etapa con la misma
    /// búsqueda/rango de fechas. Carga las filas del rango y aplica la misma
    /// <see cref="Stage"/> que pinta la columna.</summary>
    public async Task<LayawayCountsDto> GetLayawayCountsAsync(string? search, DateOnly? from, DateOnly? to,
        CancellationToken ct = default)
    {
        var q = await LayawayQueryAsync(search, from, to, ct);
        // The counts load every row in range without the take limit and classify them in memory
        // with Stage.
        var layaways = await data.ListAsync(q, ct);
        var stages = layaways.Select(Stage).ToList();
        var c = new LayawayCountsDto(stages.Count(s => s == LayawayStage.Due), stages.Count(s => s == LayawayStage.Paid),
            stages.Count(s => s == LayawayStage.Done), stages.Count(s => s == LayawayStage.Cancelled));
        return c;
    }

    /// <summary>La etapa que pinta la columna: abierto con saldo, abierto y pagado (por entregar),
    /// entregado o anulado.</summary>
    private static LayawayStage Stage(Layaway l) => l.Status switch
    {
        LayawayStatus.Completed => LayawayStage.Done,
        LayawayStatus.Cancelled => LayawayStage.Cancelled,
        _ => l.Balance > 0 ? LayawayStage.Due : LayawayStage.Paid,
    };

    /// <summary>Base del filtro de apartados: búsqueda por número, cliente o documento,
    /// y rango de fechas sobre el cierre.</summary>
    private async Task<IQueryable<Layaway>> LayawayQueryAsync(string? search, DateOnly? from, DateOnly? to,
        CancellationToken ct)
    {
        var q = data.Query<Layaway>();
        if (!string.IsNullOrWhiteSpace(search))
        {
            search = search.Trim().ToUpperInvariant();
            // Number and customer name match anywhere in the text; the customer document matches
            // only as a prefix.
            q = q.Where(x => x.Number.Contains(search) || x.CustomerName.Contains(search)
                || x.CustomerDocument.StartsWith(search));
        }
        var (fu, tu) = await DocumentPeriod.UtcAsync(clock, reference, from, to, ct);
        // Los activos entran siempre; los cerrados, por su fecha de cierre.
        if (fu.HasValue) q = q.Where(x => x.Status == LayawayStatus.Open || x.ClosedUtc >= fu);
        if (tu.HasValue) q = q.Where(x => x.Status == LayawayStatus.Open || x.ClosedUtc < tu);
        return q;
    }

    public async Task<LayawayDto> GetLayawayAsync(Guid id, CancellationToken ct = default)
    {
        var layaway = await RequireLayawayAsync(id, ct);
        return await ToDtoAsync(layaway, ct);
    }

    public async Task<LayawayDto> PayLayawayAsync(Actor actor, Guid id, ReceivePaymentRequest r,
        CancellationToken ct = default)
    {
        actor.Require("sales.layaways");
        await tx.RunAsync(async () =>
        {
            // The layaway is read through LockLayawayAsync, as in completion and cancellation,
            // before its status is checked.
            var layaway = await LockLayawayAsync(id, ct);
            if (layaway.Status != LayawayStatus.Open)
                throw AppException.Conflict("layaway.closed", "El apartado ya está cerrado.");
            await ReceiveAsync(actor, r, ReceiptPurpose.LayawayPayment, layaway.CustomerId, layaway.Id, layaway.Number, ct,
                layaway.AddPayment);
            audit.Add(new AuditEntry(clock.UtcNow, "sales.layaway_payment", actor.UserId,
                null, actor.Terminal, $"{layaway.Number}: {r.Amount:N0}", null));
            await uow.SaveChangesAsync(ct);
            return 0;
        }, ct);
        return await GetLayawayAsync(id, ct);
    }

    /// <summary>Liquida el apartado: exige saldo cero y convierte los renglones en una venta.</summary>
    public async Task<SaleDto> CompleteLayawayAsync(Actor actor, Guid id, Guid registerId, CancellationToken ct = default)
    {
        actor.Require("sales.layaways");
        var saleId = await tx.RunAsync(async () =>
        {
            var layaway = await LockLayawayAsync(id, ct);
            if (layaway.Status != LayawayStatus.Open)
                throw AppException.Conflict("layaway.closed", "El apartado ya está cerrado.");
            // Only an exact zero balance completes the layaway, and the message shows the amount
            // still due.
            if (layaway.Balance != 0)
                throw AppException.Conflict("layaway.balance", $"Falta pagar {layaway.Balance:N0} para entregar el apartado.");

            // The register's session supplies the branch used for numbering and the session
            // recorded on the sale.
            var session = await OpenSessionAsync(registerId, ct);
            var number = await numbers.NextForBranchAsync(SeriesKind.Sale, session.BranchId, ct);
            // The sale takes its customer from the layaway.
            var sale = new Sale(SaleKind.Sale, number, clock.UtcNow, registerId, session.Id,
                actor.UserId, actor.DisplayName, layaway.CustomerId, layaway.CustomerName, layaway.CustomerDocument);
            sale.SetSite(session.BranchId, layaway.WarehouseId);
            await reference.StampCurrenciesAsync(sale, null, ct);
            await AddDocumentLinesAsync(sale, layaway.Lines, layaway.Id, ct);
            sale.SetSource(layaway.Number);
            // The payments already collected enter the sale as a single Layaway payment for
            // layaway.Paid that refers to the layaway.
            sale.AddOtherPayment(PaymentMethod.Layaway, layaway.Paid,
                "Abonos del apartado", layaway.Number, layaway.Id);
            sale.Seal(null);
            // Completing the layaway stores the sale's id and number on it.
            layaway.Complete(sale.Id, number, clock.UtcNow);
            data.Add(sale);
            await pos.QueueFiscalDeviceAsync(sale, ct);
            audit.Add(new AuditEntry(clock.UtcNow, "sales.layaway_completed", actor.UserId, null, actor.Terminal,
                $"{layaway.Number} → {number}", null));
            await uow.SaveChangesAsync(ct);
            return sale.Id;
        }, ct);
        return await pos.GetSaleAsync(saleId, ct);
    }

    /// <summary>Cancela el apartado y devuelve el inventario. Los abonos se reembolsan según lo declarado.</summary>
    public async Task<LayawayDto> CancelLayawayAsync(Actor actor, Guid id, CancelLayawayRequest r,
        CancellationToken ct = default)
    {
        // The reason is required before the transaction opens; it is written into the cash refund
        // text and the audit entry.
        if (string.IsNullOrWhiteSpace(r.Reason))
            throw new AppException(AppErrorKind.Validation, "layaway.reason", "Indique el motivo de la anulación.");
        string? giftCode = null;
        await tx.RunAsync(async () =>
        {
            var layaway = await LockLayawayAsync(id, ct);
            if (layaway.Status != LayawayStatus.Open)
                throw AppException.Conflict("layaway.closed", "El apartado ya está cerrado.");
            // The authorization returned here is stored on the audit entry below.
            var authorized = await guard.RequireAsync(actor, "sales.void", r.AuthorizationId,
                "sales.return", ct);

            // Nothing is refunded when no payment was made.
            if (layaway.Paid > 0)
            {
                if (r.Refund == LayawayRefund.GiftCard)
                {
                    giftCode = await NewGiftCodeAsync(ct);
                    // The voucher carries the full amount paid and belongs to the layaway's
                    // customer; its code is returned in the DTO.
                    var card = new GiftCard(giftCode, GiftCardKind.Voucher, layaway.Paid,
                        null, layaway.CustomerId, clock.UtcNow);
                    data.Add(card);
                    data.Add(new GiftCardMovement(card.Id, clock.UtcNow, layaway.Paid, layaway.Paid,
                        layaway.Number, actor.UserId));
                }
                else
                {
                    // A cash refund goes out of the session of the register named in the request.
                    var session = await OpenSessionAsync(r.RegisterId, ct);
                    data.Add(new CashMovement(session.Id, CashMovementType.Out, layaway.Paid,
                        $"Devolución de abonos {layaway.Number}: {r.Reason.Trim()}", actor.UserId,
                        actor.DisplayName, clock.UtcNow, true));
                }
            }
            layaway.Cancel(clock.UtcNow);
            // Reingresa lo que el apartado sacó del inventario, por producto, bodega y lote.
            var layawayIssues = (await data.ListAsync(data.Query<StockMovement>()
                    .Where(m => m.DocumentId == layaway.Id && m.Type == MovementType.LayawayReserve), ct))
                .GroupBy(m => new { m.ProductId, m.WarehouseId, m.LotId })
                .Select(g => new { g.Key.ProductId, g.Key.WarehouseId, g.Key.LotId,
                    Quantity = -g.Sum(m => m.Quantity), Value = -g.Sum(m => m.Quantity * m.UnitCost) })
                .Where(x => x.Quantity > 0)
                .ToList();
            // Reserve movements were recorded with negative quantities, so the sums are negated.
            // Example: −3 at 100 and −1 at 120 for one lot give quantity 4 and value 420, returned
            // at 105 each. Groups netting zero or less are skipped.
            foreach (var issue in layawayIssues)
            {
                var product = await data.FirstOrDefaultAsync(data.Query<Product>().Where(p => p.Id == issue.ProductId), ct);
                // A product no longer in the store is skipped, and its stock is not returned.
                if (product is null) continue;
                // Las series del producto vuelven con la devolución.
                var movedSerials = await data.ListAsync(data.Query<SerialItem>()
                    .Where(s => s.ProductId == product.Id && s.SaleId == layaway.Id)
                    .Select(s => s.Serial), ct);
                // The cost is rounded to four decimals and used as both the movement cost and the
                // layer cost.
                var unitCost = Math.Round(issue.Value / issue.Quantity, 4);
                await inventory.RecordAsync(product, issue.WarehouseId, MovementType.LayawayRelease, issue.Quantity,
                    unitCost,
                    layaway.Number, layaway.Id, null, actor.UserId, ct,
                    new StockOptions(LotId: issue.LotId,
                        Serials: movedSerials.Count > 0 ? movedSerials : null,
                        LayerCost: unitCost));
            }
            audit.Add(new AuditEntry(clock.UtcNow, "sales.layaway_cancelled", actor.UserId, authorized, actor.Terminal,
                $"{layaway.Number}: {r.Reason.Trim()} (abonado {layaway.Paid:N0})", null));
            await uow.SaveChangesAsync(ct);
            return 0;
        }, ct);
        // giftCode is set inside the transaction and stays null for cash refunds or when nothing
        // was paid.
        return await GetLayawayAsync(id, ct) with { RefundGiftCardCode = giftCode };
    }

    // ---------------------------------------------------- Cta. cte. clientes --

    /// <summary>Estado de cuenta de un cliente: saldo y movimientos.</summary>
    public async Task<CustomerAccountDto> GetCustomerAccountAsync(Guid customerId, CancellationToken ct = default)
    {
        var customer = await RequireCustomerAsync(customerId, ct);
        // Oldest first, because the running balance builds up in date order; rows are shown newest first.
        var entries = await data.ListAsync(data.Query<AccountEntry>().Where(e => e.CustomerId == customerId).OrderBy(e => e.OccurredUtc), ct);
        // The entries' documents are classified with three batched queries: manual debts, receipts
        // and voids.
        var docIds = entries.Where(e => e.DocumentId.HasValue).Select(e => e.DocumentId!.Value).ToList();
        var manual = (await data.ListAsync(data.Query<ManualDebt>().Where(d => docIds.Contains(d.Id)).Select(d => d.Id), ct)).ToHashSet();
        var receipts = (await data.ListAsync(data.Query<CashReceipt>().Where(r => docIds.Contains(r.Id)).Select(r => r.Id), ct)).ToHashSet();
        var voided = (await data.ListAsync(data.Query<DocumentVoid>().Where(v => docIds.Contains(v.DocumentId)).Select(v => v.DocumentId), ct)).ToHashSet();
        decimal running = 0m;
        var rows = entries.Select(e =>
        {
            // running accumulates in date order, so after Reverse the newest row shows the current
            // balance. Example: a sale of 500 followed by a payment of 200 gives rows 300 then
            // 500.
            running += e.Signed;
            var doc = e.DocumentId ?? Guid.Empty;
            // Entries matched to neither a manual debt nor a receipt are labelled as a sale.
            return new AccountEntryDto(e.OccurredUtc, (AccountEntryType)e.Kind, e.Document, e.Amount, running, e.DueOn,
                manual.Contains(doc) ? EntrySource.ManualDebt : receipts.Contains(doc) ? EntrySource.Receipt : EntrySource.Sale,
                e.DocumentId, voided.Contains(doc));
        }).Reverse().ToList();
        var today = Today(await reference.BusinessAsync(ct));
        // Overdue comes from Age over the same entries and the final balance.
        var overdue = Age(entries, running, today).Overdue;
        // When CreditAvailable gives null, the available credit shows as 0.
        return new CustomerAccountDto(customer.Id, customer.Name, customer.DocumentNumber, customer.CreditLimit,
            running, customer.CreditAvailable(running) ?? 0m, overdue, rows, customer.PriceListId, customer.UnlimitedCredit);
    }

    /// <summary>Abono a la cuenta de un cliente. No puede dejar el saldo a favor.</summary>
    public async Task<ReceiptDto> PayCustomerAccountAsync(Actor actor, Guid customerId, ReceivePaymentRequest r,
        CancellationToken ct = default)
    {
        actor.Require("sales.credit");
        var receiptId = await tx.RunAsync(async () =>
        {
            // The customer is locked before the balance is read, so the debt checks and the new
            // entry are made under that lock.
            await data.LockIdAsync<Customer>(customerId, ct, false);
            var customer = await RequireCustomerAsync(customerId, ct);
            var balance = await pos.CustomerBalanceAsync(customer.Id, ct);
            // A balance of zero or less means nothing is owed. An amount equal to the balance is
            // allowed and clears it. Example: with 50,000 owed, 60,000 is rejected and 50,000
            // accepted.
            if (balance <= 0) throw AppException.Conflict("account.no_debt", $"{customer.Name} no tiene saldo pendiente.");
            if (r.Amount > balance) throw new AppException(AppErrorKind.Validation, "account.overpaid",
                $"El abono supera la deuda ({balance:N0}).");
            var receipt = await ReceiveAsync(actor, r, ReceiptPurpose.CreditPayment, customer.Id, customer.Id, null, ct);
            // The Payment entry carries the receipt's number and id, which GetCustomerAccountAsync
            // later uses to label the entry as a receipt.
            data.Add(new AccountEntry(customer.Id, clock.UtcNow, AccountEntryKind.Payment, r.Amount, receipt.Number, receipt.Id, null, actor.UserId));
            await uow.SaveChangesAsync(ct);
            return receipt.Id;
        }, ct);
        // Reads the receipt back after the transaction, with a query that matches a single id.
        return (await ReceiptsAsync(data.Query<CashReceipt>().Where(x => x.Id == receiptId), ct))[0];
    }
}
