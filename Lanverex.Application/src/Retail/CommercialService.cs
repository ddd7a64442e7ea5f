using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using System.Security.Cryptography;


namespace Lanverex.Application.Retail;

/// <summary>Comercial: cotizaciones y pedidos, apartados, gift cards, cobros de cartera, anticipos y estado de cuenta.</summary>
public sealed partial class CommercialService
{
    // ======================================================================= Anticipos
    /// <summary>
    /// Toma un anticipo de un cliente y deja el saldo a su favor. Es exactamente un
    /// cobro de cartera con destino fijo (el cliente), y reutiliza
    /// <see cref="ReceiveAsync"/> para todo lo delicado: recibo a nombre del cliente
    /// (sin facturación al consumidor final), efectivo atado a la caja abierta y
    /// contado como entrada del turno.
    /// El cliente queda con SALDO A FAVOR — no se abre ninguna factura y la cartera
    /// no cambia. El anticipo se aplica después contra una venta con
    /// <see cref="ApplyAdvanceAsync"/>.
    /// </summary>
    public async Task<Guid> ReceiveCustomerAdvanceAsync(Actor actor, Guid customerId,
        ReceivePaymentRequest r, CancellationToken ct = default)
    {
        actor.Require("sales.credit");
        return await tx.RunAsync(async () =>
        {
            var customer = await RequireCustomerAsync(customerId, ct);
            // This check runs before a series number is drawn, so a rejected request never reaches
            // NextAsync.
            if (customer.IsFinalConsumer)
                throw AppException.Conflict("advance.final_consumer",
                    "El anticipo debe quedar a nombre de un cliente, no de consumidor final.");
            // The same series number goes on the receipt (as its target number) and on the
            // advance.
            var number = await numbers.NextAsync(SeriesKind.CashReceipt, ct);
            var receipt = await ReceiveAsync(actor, r, ReceiptPurpose.CustomerAdvance, customer.Id,
                targetId: null, number, ct);
            // The advance is built after the receipt so it can copy the receipt's id, cash
            // session, method and issue time.
            var advance = new Advance(number, AdvanceParty.Customer, customer.Id, customer.Name,
                customer.DocumentNumber, receipt.IssuedUtc, r.Amount, receipt.Method,
                receipt.MethodName, receipt.Reference, r.Note, receipt.CashSessionId,
                receipt.Id, actor.UserId, actor.DisplayName);
            data.Add(advance);
            audit.Add(new AuditEntry(clock.UtcNow, "advances.received", actor.UserId,
                terminal: actor.Terminal, details: $"{number} de {customer.Name}: {r.Amount:N0} {receipt.MethodName}"));
            await uow.SaveChangesAsync(ct);
            return advance.Id;
        }, ct);
    }

    /// <summary>
    /// Cambia el crédito comercial de un cliente: lista de precios y cupo.
    /// Quien gestiona clientes los cambia; entregar cupo o fijar los precios de una
    /// cuenta es decisión de vendedor (además de gestión), porque un cupo generoso es
    /// fiarse a ciegas y la lista decide lo que la tienda cobra.
    /// </summary>
    public async Task SetCreditTermsAsync(Actor actor, Guid customerId,
        SetCreditTermsRequest r, CancellationToken ct = default)
    {
        // Either permission is enough to enter. The checks below then demand the specific
        // permission for each field that actually changes.
        if (!actor.Has("customers.manage")) actor.Require("sales.credit");
        var customer = await RequireCustomerAsync(customerId, ct);
        // Si cambian los PRECIOS, otorgar crédito sigue siendo gestión; y el cupo exige vendedor.
        if (r.PriceListId != customer.PriceListId) actor.Require("customers.manage");
        // Compared against the stored values before they are overwritten; an unchanged limit needs
        // no extra permission.
        if (r.CreditLimit != customer.CreditLimit || r.UnlimitedCredit != customer.UnlimitedCredit)
            actor.Require("sales.credit");

        // A null price list skips the existence check.
        if (r.PriceListId is { } listId
            && !await data.AnyAsync(data.Query<PriceList>().Where(x => x.Id == listId), ct))
            throw AppException.NotFound("pricelist.not_found", "Lista de precios no encontrada.");

        // The limit is captured before and after the change so the audit mentions the previous
        // value only when it changed.
        var before = Limit(customer.CreditLimit, customer.UnlimitedCredit);
        customer.SetCommercialTerms(r.PriceListId, r.CreditLimit, r.UnlimitedCredit);
        var after = Limit(customer.CreditLimit, customer.UnlimitedCredit);

        audit.Add(new AuditEntry(clock.UtcNow, "customers.terms", actor.UserId, terminal: actor.Terminal,
            details: $"{customer.DocumentNumber}: cupo {after}" +
                     (before != after ? $" (antes {before})" : "")));
        await uow.SaveChangesAsync(ct);
    }

    /// <summary>Reparto de un saldo por antigüedad.</summary>
    /// <remarks>
    /// El saldo actual es lo que la cuenta DEBE HOY; las facturas con su fecha son de
    /// dónde viene. Se parte ese saldo repartiendo los cargos del más reciente al más
    /// viejo: los cargos más recientes absorben el saldo primero, y cada porción se
    /// envejece según el vencimiento de su cargo.
    /// No se parte cada factura por separado: los cobros se aplican a la factura MÁS
    /// ANTIGUA (FIFO), de modo que lo que se debe es lo más reciente.
    /// </remarks>
    private static (decimal Current, decimal Days30, decimal Days60, decimal Days90Plus, decimal Overdue) Age(
        IReadOnlyList<AccountEntry> entries, decimal balance, DateOnly today)
    {
        // Only charges feed the aging; payments and other entries are already reflected in the
        // balance passed in.
        return Age(entries
            .Where(e => e.Kind == AccountEntryKind.Charge)
            .Select(e => (e.OccurredUtc, e.Amount, e.DueOn)), balance, today);
    }

    /// <summary>
    /// Worked example: balance 150, newest charge 100 due 10 days ago, older charge 80 due 45 days
    /// ago. The newest takes 100 into Days30, the older takes the remaining 50 into Days60, and
    /// Overdue is 150.
    /// </summary>
    private static (decimal Current, decimal Days30, decimal Days60, decimal Days90Plus, decimal Overdue) Age(
        IEnumerable<(DateTime OccurredUtc, decimal Amount, DateOnly? DueOn)> charges, decimal balance, DateOnly today)
    {
        decimal current = 0, d30 = 0, d60 = 0, d90 = 0;
        var owed = balance;
        foreach (var e in charges.OrderByDescending(e => e.OccurredUtc))
        {
            // A balance of zero or less skips every charge. The whole balance then lands in
            // Current, so a credit balance shows there as a negative amount.
            if (owed <= 0) break;
            var portion = Math.Min(e.Amount, owed);
            owed -= portion;
            // A charge with no due date, or due today or later, counts as current. The buckets are
            // 1 to 30, 31 to 60, and over 60 days past due.
            var days = e.DueOn is { } due ? today.DayNumber - due.DayNumber : 0;
            if (days <= 0) current += portion;
            else if (days <= 30) d30 += portion;
            else if (days <= 60) d60 += portion;
            else d90 += portion;
        }
        // If the charges add up to less than the balance, the uncovered remainder is also counted
        // as current. With balance 200 and charges of 150, Current gets an extra 50.
        current += owed; // pago de más / ajuste negativo
        return (current, d30, d60, d90, d30 + d60 + d90);
    }

    // ======================================================================= Recibos
    public async Task<ReceiptDto> GetReceiptByNumberAsync(string number, CancellationToken ct = default)
    {
        // The number is normalised to trimmed upper case, so it matches only receipt numbers
        // stored that way.
        var n = number.Trim().ToUpperInvariant();
        return (await ReceiptsAsync(data.Query<CashReceipt>().Where(r => r.Number == n), ct)).FirstOrDefault()
            ?? throw AppException.NotFound("receipt.not_found", $"No existe el recibo {n}.");
    }

    // ======================================================================= Gift cards
    public async Task<IReadOnlyList<GiftCardDto>> GetGiftCardsAsync(string? search, CancellationToken ct = default)
    {
        var query = data.Query<GiftCard>().AsQueryable();
        if (!string.IsNullOrWhiteSpace(search))
            query = query.Where(g => g.Code.Contains(search.Trim().ToUpper()));
        var list = await data.ListAsync(query.OrderByDescending(g => g.IssuedUtc).Take(300), ct);
        return await GiftDtosAsync(list, ct);
    }

    public async Task<GiftCardDto> GetGiftCardAsync(string code, CancellationToken ct = default)
    {
        var c = code.Trim().ToUpperInvariant();
        var card = await data.FirstOrDefaultAsync(data.Query<GiftCard>().Where(g => g.Code == c), ct)
            ?? throw AppException.NotFound("giftcard.not_found", $"No existe la tarjeta o bono «{c}».");
        return (await GiftDtosAsync([card], ct))[0];
    }

    /// <summary>Emite una tarjeta regalo: se cobra su valor nominal y queda disponible como medio de pago.</summary>
    public async Task<GiftCardDto> IssueGiftCardAsync(Actor actor, IssueGiftCardRequest r,
        CancellationToken ct = default)
    {
        actor.Require("giftcards.manage");
        return await tx.RunAsync(async () =>
        {
            if (r.Amount <= 0)
                throw AppException.Validation("giftcard.value", "La tarjeta tiene que tener un valor nominal mayor que cero.");
            // Codes typed by the user are trimmed and upper-cased, so lookups by code, which
            // normalise the same way, can find them.
            var code = r.Code is { Length: > 0 } c ? c.Trim().ToUpperInvariant() : await NewGiftCodeAsync(ct);
            // This check also covers user-supplied codes; generated ones were already checked
            // inside NewGiftCodeAsync.
            if (await data.AnyAsync(data.Query<GiftCard>().Where(g => g.Code == code), ct))
                throw AppException.Conflict("giftcard.code_taken", $"Ya existe una tarjeta con el código {code}.");

            // The receipt is created before the card exists, so it starts without a target and is
            // attached to the card id below.
            var receipt = await ReceiveAsync(actor, r.Payment, ReceiptPurpose.GiftCardSale, null, targetId: null,
                targetNumber: code, ct);
            // The card's value is the amount actually received on the receipt. Amount is
            // only validated.
            var card = new GiftCard(code, (GiftCardKind)r.Type, receipt.Amount, r.ExpiresOn, r.CustomerId, receipt.IssuedUtc);
            data.Add(card);
            // The issuing movement records amount and resulting balance as the same figure.
            data.Add(new GiftCardMovement(card.Id, receipt.IssuedUtc, receipt.Amount, receipt.Amount, "EMISIÓN", actor.UserId));
            receipt.AttachTarget(card.Id);
            audit.Add(new AuditEntry(clock.UtcNow, "giftcards.issued", actor.UserId, null, actor.Terminal,
                $"{card.Code} por {card.InitialAmount:N0}"));
            await uow.SaveChangesAsync(ct);
            return (await GiftDtosAsync([card], ct))[0];
        }, ct);
    }

    /// <summary>Anula una tarjeta. El saldo que quedara en ella se pierde: queda registrado como merma.</summary>
    public async Task<GiftCardDto> DeactivateGiftCardAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        actor.Require("giftcards.manage");
        var card = await data.FirstOrDefaultAsync(data.Query<GiftCard>().Where(g => g.Id == id), ct)
            ?? throw AppException.NotFound("giftcard.not_found", "Tarjeta no encontrada.");
        // Domain rule violations on deactivation are reported as conflicts, keeping the domain's
        // code and message.
        try { card.Deactivate(clock.UtcNow); }
        catch (DomainException x) { throw AppException.Conflict(x.Code, x.Message); }
        // A movement is written only when there was money left. It records the forfeited amount as
        // a negative amount with a resulting balance of zero.
        if (card.ForfeitedAmount > 0)
            data.Add(new GiftCardMovement(card.Id, clock.UtcNow, -card.ForfeitedAmount, 0, "BAJA", actor.UserId));
        audit.Add(new AuditEntry(clock.UtcNow, "giftcards.deactivated", actor.UserId, terminal: actor.Terminal,
            details: $"{card.Code} con saldo {card.ForfeitedAmount:N0}"));
        await uow.SaveChangesAsync(ct);
        return (await GiftDtosAsync([card], ct))[0];
    }

    private Task<CashReceipt> ReceiveAsync(Actor actor, ReceivePaymentRequest r,
        ReceiptPurpose purpose, Guid? customerId, Guid? targetId, string targetNumber,
        CancellationToken ct, Action<decimal>? apply = null)
        => ReceivePaymentAsync(r, ct, apply, purpose, customerId, targetId, targetNumber, actor);

    // ======================================================================= Helpers

    /// <summary>Recibos (con desglose por medio) aplicados a un conjunto de objetivos. <c>query</c> debe venir SIN Includes.</summary>
    public async Task<IReadOnlyList<ReceiptDto>> ReceiptsAsync(IQueryable<CashReceipt> query,
        CancellationToken ct)
    {
        var receipts = await data.ListAsync(query.OrderBy(r => r.IssuedUtc), ct);
        return await ToReceiptDtos(receipts, ct);
    }

    private async Task<Dictionary<Guid, List<ReceiptDto>>> ReceiptsByTargetAsync(IQueryable<CashReceipt> query,
        CancellationToken ct)
    {
        var receipts = await data.ListAsync(query.OrderBy(r => r.IssuedUtc), ct);
        var dtos = await ToReceiptDtos(receipts, ct);
        // This pairs each receipt with the DTO at the same index, which relies on ToReceiptDtos
        // keeping the order and count of its input. Receipts without a target are dropped.
        return receipts.Select((r, i) => (r.TargetId, dto: dtos[i]))
            .Where(x => x.TargetId != null)
            .GroupBy(x => x.TargetId!.Value, x => x.dto)
            .ToDictionary(g => g.Key, g => g.ToList());
    }

    /// <summary>DTOs de recibo, con el nombre del cliente de cada uno.</summary>
    private Task<IReadOnlyList<ReceiptDto>> ToReceiptDtos(IReadOnlyList<CashReceipt> receipts,
        CancellationToken ct) => MapReceiptsAsync(receipts, ct);

    /// <summary>Etiqueta de un recibo.</summary>
    public static string PurposeLabel(ReceiptPurpose p) => p switch
    {
        ReceiptPurpose.CreditPayment => "Abono a cartera",
        ReceiptPurpose.LayawayPayment => "Abono a apartado",
        ReceiptPurpose.GiftCardSale => "Venta de tarjeta regalo",
        ReceiptPurpose.CustomerAdvance => "Anticipo de cliente",
        _ => "Recibo",
    };

    /// <summary>Foto inmutable de las líneas de una venta o pedido: se recalcula con las mismas fórmulas que la caja y se congela.</summary>
    private async Task<List<DocumentLine>> SnapshotLinesAsync(SaleDraft draft, Guid documentId,
        CancellationToken ct)
    {
        var calc = await pos.CalculateAsync(draft, ct);
        var (lines, products, taxes) = await pos.LoadLinesAsync(draft, ct);
        // Index i pairs each loaded line with calc.Lines[i], so both calls must return lines in
        // the same order. Line numbers start at 1.
        return lines.Select((l, i) =>
        {
            // Every product and tax rate referenced by a line must be in the loaded dictionaries,
            // or the indexer throws.
            var product = products[l.ProductId];
            return new DocumentLine(documentId, i + 1, product.Id, product.Code, product.Name,
                l.PresentationName ?? product.Unit, l.PresentationId, l.Factor, l.Quantity, l.UnitPrice, l.DiscountKind, l.DiscountValue,
                taxes[product.TaxRateId].Percent, calc.Lines[i]);
        }).ToList();
    }

    /// <summary>Copia las líneas de un documento en una venta nueva, sin volver a calcular precios ni impuestos.</summary>
    private async Task AddDocumentLinesAsync(Sale sale, IEnumerable<DocumentLine> lines,
        Guid serialOwnerId, CancellationToken ct)
    {
        // Iterating by LineNo keeps the new sale in the document's line order.
        foreach (var line in lines.OrderBy(l => l.LineNo))
        {
            var product = await data.FirstOrDefaultAsync(data.Query<Product>().Where(p => p.Id == line.ProductId), ct)
                ?? throw AppException.NotFound("product.not_found", $"{line.ProductName} ya no existe.");
            var tax = await data.FirstOrDefaultAsync(data.Query<TaxRate>().Where(t => t.Id == product.TaxRateId), ct)
                ?? throw new InvalidOperationException();
            // These are the serials that serialOwnerId holds for this product. They are joined
            // with commas, and the value is null when there are none.
            var serials = await data.ListAsync(data.Query<SerialItem>()
                .Where(s => s.ProductId == product.Id && s.SaleId == serialOwnerId)
                .Select(s => s.Serial), ct);
            sale.AddLine(product, tax, line.Quantity, line.UnitPrice, line.Calc, presentation: line.Unit,
                factor: line.Factor,
                serials: serials.Count > 0 ? string.Join(',', serials) : null);
        }
    }

    /// <summary>
    /// Only an open session on this register qualifies, so money cannot be received without one.
    /// </summary>
    private async Task<CashSession> OpenSessionAsync(Guid registerId, CancellationToken ct) =>
        await data.FirstOrDefaultAsync(data.Query<CashSession>()
            .Where(s => s.RegisterId == registerId && s.Status == CashSessionStatus.Open), ct)
        ?? throw AppException.Conflict("cash.no_session", "La caja no tiene un turno abierto. Ábrala para recibir dinero.");

    private async Task<Customer> RequireCustomerAsync(Guid id, CancellationToken ct) =>
        await data.FirstOrDefaultAsync(data.Query<Customer>().Where(c => c.Id == id), ct)
        ?? throw AppException.NotFound("customer.not_found", "Cliente no encontrado.");

    private async Task<Quote> RequireQuoteAsync(Guid id, CancellationToken ct) =>
        await data.FirstOrDefaultAsync(data.Query<Quote>().Where(q => q.Id == id), ct)
        ?? throw AppException.NotFound("quote.not_found", "Cotización o pedido no encontrado.");

    private async Task<Layaway> RequireLayawayAsync(Guid id, CancellationToken ct) =>
        await data.FirstOrDefaultAsync(data.Query<Layaway>().Where(l => l.Id == id), ct)
        ?? throw AppException.NotFound("layaway.not_found", "Apartado no encontrado.");

    /// <summary>Apartado tomado con bloqueo de fila: evita dos abonos leyendo el mismo pagado/total.</summary>
    private async Task<Layaway> LockLayawayAsync(Guid id, CancellationToken ct)
    {
        // The lock is taken before the read, so the layaway is loaded only after this transaction
        // holds the row.
        await data.LockIdAsync<Layaway>(id, ct);
        return await RequireLayawayAsync(id, ct);
    }

    /// <summary>Código nuevo de gift card, alfanumérico y largo para que no se adivine.</summary>
    private async Task<string> NewGiftCodeAsync(CancellationToken ct)
    {
        // After ten attempts that all collide with existing codes, this gives up and throws
        // instead of looping forever.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            // GetInt32 returns 0 to int.MaxValue - 1, at most ten digits. D10 left-pads with
            // zeros, so codes are always "TR" plus exactly 10 digits, for example TR0000004321.
            var code = "TR" + RandomNumberGenerator.GetInt32(0, int.MaxValue).ToString("D10");
            if (!await data.AnyAsync(data.Query<GiftCard>().Where(g => g.Code == code), ct)) return code;
        }
        throw new InvalidOperationException("No se pudo generar un código único.");
    }
}
