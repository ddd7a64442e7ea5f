/*
 * Maps gift cards to DTOs with customer names and expiry flags, issues new gift cards, and loads
 * an active quote into an empty sales draft. Issuing creates and stores the card inside a
 * transaction, then re-reads it afterwards and maps it through the shared DTO builder. Loading a
 * quote copies the quoted prices and discounts while the quote is unexpired. Once it has expired,
 * it reprices every line from the customer's current price list and drops the discounts.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class CommercialService
{
    private async Task<List<GiftCardDto>> GiftDtosAsync(IReadOnlyList<GiftCard> cards, CancellationToken ct)
    {
        // Distinct customer ids let all names come from one query; cards with no customer, or
        // whose customer is not found, get a null name.
        var cids = cards.Where(c => c.CustomerId.HasValue).Select(c => c.CustomerId!.Value).Distinct().ToList();
        var customers = (await store.ListAsync(store.Query<Customer>().Where(c => cids.Contains(c.Id)).Select(c => new { c.Id, c.Name }), ct))
            .ToDictionary(c => c.Id, c => c.Name);
        // The expired flag uses a strict comparison, so a card expiring on the business's today is
        // still valid and one that expired the day before is flagged.
        var today = Today(await business.BusinessAsync(ct));
        return cards.Select(c => new GiftCardDto(
                c.Id, c.Number, c.Type, c.Status, c.CustomerId,
            c.CustomerId.HasValue && customers.TryGetValue(c.CustomerId.Value, out var name) ? name : null,
                c.Title, c.HolderName, c.InitialAmount, c.BonusAmount, c.Balance,
                c.QualifiesForIncrement(), c.GeneratesRecharge,
                c.WasTransferred, c.TransferredAt, c.Period(), c.ExpiresOn,
                c.ExpiresOn.HasValue && c.ExpiresOn.Value < today))
            .ToList();
    }

    public async Task<GiftCardDto> IssueGiftCardAsync(IssueGiftCardRequest r, Actor actor, CancellationToken ct)
    {
        // Benefit cards need the manage permission; every other type only needs sales creation
        // rights.
        if (r.Type == GiftCardType.Benefit) actor.Require("giftcards.manage");
        else actor.Require("sales.create");
        var id = await transactions.RunAsync(async cancellationToken =>
        {
            var id = await idGenerator.NextAsync(Aggregates.GiftCard, cancellationToken);
            GiftCard card;
            if (r.Type == GiftCardType.Benefit)
            {
                // Reading Value on a missing CustomerId, InitialAmount or ExpiresOn throws
                // InvalidOperationException.
                card = GiftCard.Benefit(id, r.CustomerId!.Value, r.Title!, r.InitialAmount!.Value, r.ExpiresOn!.Value);
            }
            else
            {
                var business = await this.business.BusinessAsync(cancellationToken);
                var years = business.GiftCardRules.ValidityYears;
                // When ValidityYears is zero or negative, the card never expires. With 3, expiry
                // is three years after today's date in the business time zone.
                var expiresOn = years > 0 ? clock.UtcNow.ToOperationalDate(business.TimeZone).AddYears(years) : (DateOnly?)null;
                // A supplied DesignId yields the Vip design, and none yields Gift.
                card = GiftCard.Physical(id, r.DesignId, r.HolderName!, r.InitialAmount!.Value, expiresOn, r.CustomerId,
                    r.DesignId is null ? GiftCardDesign.Gift : GiftCardDesign.Vip);
            }
            await store.AddAsync(card, cancellationToken);
            return id;
        }, ct);
        // Re-read after the transaction completes; if the card is not found, this throws.
        var card = await store.FirstOrDefaultAsync(store.Query<GiftCard>().Where(g => g.Id == id), ct) ?? throw new InvalidOperationException();
        return (await GiftDtosAsync([card], ct))[0];
    }

    public async Task<DraftDto> LoadQuoteIntoDraftAsync(Actor actor, Guid draftId, Guid quoteId, CancellationToken ct)
    {
        var draft = await draftLifecycle.RequireDraftAsync(actor, draftId, ct);
        // Only an empty draft accepts a quote, so quoted lines never mix with lines already in the
        // draft.
        if (draft.Lines.Count > 0)
            throw AppException.Conflict("quote.draft_not_empty", "Cobre, deje en espera o cancele la venta en curso antes de cargar el documento.");
        var quote = await RequireQuoteAsync(quoteId, ct);
        if (quote.Status != QuoteStatus.Active)
            throw AppException.Conflict("quote.closed", $"{quote.Number} ya fue convertido o anulado.");
        var expired = quote.IsExpired(Today(await business.BusinessAsync(ct)));
        var now = clock.UtcNow;
        draft.SetCustomer(quote.CustomerId, now);
        var list = await catalog.EffectivePriceListAsync(quote.CustomerId, draft.RegisterId, ct);
        draft.SetPriceList(list, _ => 0, now);
        // Lines are replayed in LineNo order so the draft keeps the quote's ordering.
        foreach (var line in quote.Lines.OrderBy(l => l.LineNo))
        {
            var product = await store.FirstOrDefaultAsync(store.Query<Product>().Where(p => p.Id == line.ProductId), ct)
                ?? throw AppException.NotFound("product.not_found", $"{line.ProductName} ya no existe en el catálogo.");
            var presentation = product.Presentations.FirstOrDefault(p => p.Id == line.PresentationId);
            // An expired quote takes the current sale price for the product and presentation;
            // otherwise the quoted unit price is kept.
            var price = expired
                ? await catalog.SalePriceAsync(product, presentation, list, ct)
                : line.UnitPrice;
            var added = draft.AddProduct(product, line.Quantity, price, now, presentation, true);
            // Line discounts carry over only for unexpired quotes, like the quoted prices.
            if (!expired && line.DiscountKind != DiscountKind.None)
                draft.SetLineDiscount(added.Id, new Discount(line.DiscountKind, line.DiscountValue), null, now);
        }
        if (!expired && quote.TotalDiscountKind != DiscountKind.None)
            draft.SetTotalDiscount(new Discount(quote.TotalDiscountKind, quote.TotalDiscountValue), null, now);
        // Linking the quote before the single save persists it together with the customer, price
        // list, lines and discounts.
        draft.LinkQuote(quote.Id);
        await unitOfWork.SaveChangesAsync(ct);
        return await draftLifecycle.ToDtoAsync(draft, ct);
    }
}
