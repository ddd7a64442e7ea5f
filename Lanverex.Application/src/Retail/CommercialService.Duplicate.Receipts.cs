/*
 * Records customer payments as numbered cash receipts, lists them per location in a local-day
 * window, issues and lists gift cards, and voids quotes. ReceiveAsync only stages a receipt with
 * data.Add and never saves, so a caller such as IssueGiftCardAsync must call uow.SaveChangesAsync
 * to persist it. Gift card issue stages the card, its opening movement and an audit entry, then
 * saves them in one call. Both list methods fetch customer values in a single batched lookup by
 * distinct id instead of one query per row.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Common;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class CommercialService
{
    // ═════ Recibos ════════════════════════════════════════════════

    public async Task<CashReceipt> ReceiveAsync(
        Actor actor, ReceivePaymentRequest r, ReceiptPurpose purpose,
        Guid? customerId, Guid? targetId, string? reference,
        CancellationToken ct, Guid? giftCardId = null)
    {
        if (r.Amount <= 0)
            throw AppException.Validation("receipt.amount", "El pago debe ser mayor que cero.");

        // The configured method id is tried first; failing that, the first method whose Kind has
        // the same integer value as the requested method is used. If neither matches, NotFound is
        // thrown.
        var mid = r.PaymentMethodConfigId;
        var methods = await data.ToListAsync(data.Query<PaymentMethodConfig>(), ct);
        var m = methods.FirstOrDefault(x => x.Id == mid)
                ?? methods.FirstOrDefault(x => (int)x.Kind == (int)r.Method)
                ?? throw AppException.NotFound("sales.payment_method");

        // The number sequence is keyed per prefix, so each payment method keeps its own counter,
        // and the prefix is prepended again to the number it returns.
        var receipt = new CashReceipt(
            $"{m.DocumentPrefix}{await data.NextDocumentNumberAsync($"RCB-{m.DocumentPrefix}", ct)}",
            purpose, (PaymentMethod)m.Kind, r.Amount, m.Name,
            actor.UserId, actor.TerminalId, actor.LocationId, clock.UtcNow,
            targetId: targetId, customerId: customerId, reference: reference,
            giftCardId: giftCardId);
        data.Add(receipt);
        return receipt;
    }


    public async Task<IReadOnlyList<ReceiptDto>> ListReceiptsAsync(
        Guid locationId, DateOnly? from, DateOnly? to,
        CancellationToken ct, CashReceiptStatus? status = null)
    {
        // The location's offset turns the from/to dates into UTC bounds, so a day means the
        // location's local day, not the UTC calendar day.
        var offset = await OperationsService.PropertyOffsetAsync(dtb, locationId, ct);
        var query = data.Query<CashReceipt>()
            .Where(r => r.LocationId == locationId);
        if (status is not null) query = query.Where(r => r.Status == status);
        DateTime? fromUtc, toUtc;
        FiscalDayBounds(dtg, offset, from, to, out fromUtc, out toUtc);
        query = OperationsService.InWindow(query, fromUtc, toUtc);

        var list = (await query.OrderBy(r => r.IssuedUtc).ToListAsync(ct)).ToList();
        var cids = list.Where(x => x.CustomerId is not null)
                       .Select(x => x.CustomerId!.Value).Distinct().ToList();
        var customers = await data.LookupByIdsAsync<Domain.Crm.Customer, Guid>(
            cids, c => c.Id, ct);
        return list.Select(r =>
        {
            return new ReceiptDto(
                r.Id, r.Number, r.IssuedUtc, PurposeLabel(r.Purpose), r.TargetNumber,
                r.Method, r.MethodName, r.Amount, r.Change, r.Reference, r.UserName,
                r.CustomerId is { } c && customers.TryGetValue(c, out var cc) ? cc : null, r.Note);
        }).ToList();
    }


    // ═════ Tarjetas regalo ════════════════════════════════════════

    public async Task<Guid> IssueGiftCardAsync(
        Actor actor, IssueGiftCardRequest r, CancellationToken ct)
    {
        actor.Require("giftcard.issue");
        // A blank code gets a generated one; a supplied code is trimmed and upper-cased before the
        // uniqueness check, so " ab1 " and "AB1" collide.
        var code = string.IsNullOrWhiteSpace(r.Code)
            ? await NewGiftCodeAsync(ct)
            : r.Code.Trim().ToUpperInvariant();
        var exists = await data.AnyAsync(data.Query<GiftCard>().Where(g => g.Code == code), ct);
        if (exists) throw AppException.Conflict(
            "giftcard.code_taken", $"Ya existe una tarjeta con el código {code}.");

        var card = new GiftCard(
            code, r.Type, r.Amount, r.ExpiresOn, r.CustomerId, clock.UtcNow);
        var receiptNumber = "BONO";
        // Only prepaid cards take a payment, which must equal the card value exactly. The receipt
        // is linked to the card's id with the code as reference, and its number goes on the
        // opening movement instead of "BONO".
        if (r.Type == GiftCardType.Prepaid)
        {
            var payment = r.Payment ?? throw new AppException(
                AppErrorKind.Validation, "giftcard.payment_required",
                "Registre el pago de la tarjeta regalo.");
            if (payment.Amount != r.Amount) throw new AppException(
                AppErrorKind.Validation, "giftcard.payment_amount",
                "El pago debe ser igual al valor de la tarjeta.");
            var receipt = await ReceiveAsync(actor, payment, ReceiptPurpose.GiftCardSale,
                r.CustomerId, card.Id, code, ct);
            receiptNumber = receipt.Number;
        }

        data.Add(card);
        // The opening movement records the full amount as both the change and the resulting
        // balance.
        data.Add(new GiftCardMovement(
            card.Id, clock.UtcNow, r.Amount, r.Amount, receiptNumber, actor.UserId));
        audit.Add(new AuditEntry(
            clock.UtcNow, "giftcards.issued", actor.UserId, null,
            actor.Terminal, $"{code} por {r.Amount:N0}"));
        await uow.SaveChangesAsync(ct);
        return card.Id;
    }


    public async Task<IReadOnlyList<GiftCardDto>> ListGiftCardsAsync(
        Guid locationId, CancellationToken ct, GiftCardKind? kind = null)
    {
        // All cards are loaded without a location filter, and the kind filter runs in memory
        // afterward; locationId is only used to pick the business date.
        var list = await data.Query<GiftCard>().OrderByDescending(g => g.IssuedUtc)
                            .ToListAsync(ct);
        if (kind is not null) list = list.Where(g => g.Kind == kind).ToList();
        var cids = list.Where(x => x.CustomerId is not null)
                       .Select(x => x.CustomerId!.Value).Distinct().ToList();
        var customers = await data.LookupByIdsAsync<Domain.Crm.Customer, Guid>(
            cids, c => c.Id, ct);
        var today = clock.StateOf(locationId).BusinessDate;
        return list.Select(c =>
        {
            return new GiftCardDto(
                c.Id, c.Code, c.Kind, c.InitialAmount, c.Balance, c.ExpiresOn,
                c.CustomerId is { } cid2 && customers.TryGetValue(cid2, out var n) ? n : null,
                c.IssuedUtc, c.IsActive, c.ExpiresOn is { } e && e < today);
        }).ToList();
    }


    // ═════ Cotizaciones ═══════════════════════════════════════════

    public async Task<QuoteDto> VoidQuoteAsync(Actor actor, Guid id, CancellationToken ct)
    {
        // The quote is loaded before the permission check because the required permission depends
        // on its kind.
        var q = await RequireQuoteAsync(id, ct);
        actor.Require(QuotePermission(q.Kind));
        q.Cancel();
        await uow.SaveChangesAsync(ct);
        return await GetQuoteAsync(id, ct);
    }
}
