using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Negociación comercial: cotizaciones y pedidos (quotes and
/// orders), la separación/apartado (layaway) y la retención por
/// suspensión.
/// </summary>
public sealed partial class CommercialService
{
    /// <summary>
    /// La cotización preserva el corazón de una venta: líneas, ganancia y
    /// descuentos siguen siendo exactamente lo que se sugirió, sin reservar ni
    /// mover stock. Los precios libres se gobiernan como al vender.
    /// </summary>
    public async Task<Guid> CreateQuoteAsync(Actor actor, CreateQuoteRequest r, CancellationToken ct)
    {
        var customer = await RequireCustomerAsync(r.CustomerId, ct);
        // Orders need an identified customer, and the final consumer is rejected.
        if (r.Type == QuoteType.Order && customer.IsFinalConsumer)
            throw AppException.Conflict("quote.customer_required", "Para un pedido elija el cliente.");

        var now = clock.UtcNow;
        var draft = new SaleDraft(Guid.Empty, Guid.Empty, actor.UserId, customer.Id, now);
        var priceListId = await dtj.EffectivePriceListAsync(customer.Id, null, ct);
        draft.SetPriceList(priceListId, _ => 0m, now);

        foreach (var line in r.Lines)
        {
            var product = await data.FirstOrDefaultAsync(data.Query<Lanverex.Domain.Catalog.Product>().Where(p => p.Id == line.ProductId), ct)
                ?? throw AppException.NotFound("product.not_found", "Producto no encontrado.");
            var suggested = await dtj.SalePriceAsync(product, null, priceListId, ct);
            // A manual price that differs from the suggested one needs a permission: raising it
            // needs "sales.price-raise", lowering it needs "sales.price-change". Without a given
            // price, the suggested price is used and no permission is checked.
            if (line.UnitPrice is { } given && given != suggested)
                actor.Require(given > suggested ? "sales.price-raise" : "sales.price-change");

            var added = draft.AddProduct(
                product, line.Quantity, line.UnitPrice ?? suggested, now, null, true, false);
            // Only positive percentages apply a discount, so zero leaves the line unchanged.
            if (line.DiscountPercent > 0)
                draft.SetLineDiscount(added.Id, new Discount(DiscountKind.Percent, line.DiscountPercent), null, now);
        }
        if (r.TotalDiscountPercent > 0)
            draft.SetTotalDiscount(new Discount(DiscountKind.Percent, r.TotalDiscountPercent), null, now);

        var branch = await reference.DefaultBranchAsync(ct);
        var number = await numbers.NextAsync(
            r.Type == QuoteType.Order ? SeriesKind.Order : SeriesKind.Quote, ct);
        var business = await reference.BusinessAsync(ct);
        // An explicit date wins. A quote defaults to 15 days after the business's today, and an
        // order without a date has no expiry.
        var validUntil = r.ValidUntil
            ?? (r.Type == QuoteType.Quote ? Today(business).AddDays(15) : null);
        var quote = new Quote(r.Type, number, now, customer.Id, customer.Name, customer.DocumentNumber,
            validUntil, r.Notes, actor.UserId, actor.DisplayName, branch.Id);
        quote.SetLines(await SnapshotLinesAsync(draft, quote.Id, ct), draft.TotalDiscount);

        data.Add(quote);
        // A held document that is not found is ignored. One that is found is removed in the same
        // save as the new quote.
        if (r.HeldId is { } heldId && await data.FirstOrDefaultAsync(
                data.Query<HeldDocument>().Where(h => h.Id == heldId), ct) is { } held)
            data.Remove(held);
        await uow.SaveChangesAsync(ct);
        return quote.Id;
    }

    /// <summary>
    /// Lista los documentos (cotizaciones o pedidos) más recientes primero,
    /// con el estado vigente por aging — que caduca uno expirado, no lo que
    /// dice la fila.
    /// </summary>
    public async Task<PageResult<QuoteDto>> ListQuotesAsync(
        QuoteType t, bool includeClosed, string? search, int page, int pageSize, CancellationToken ct)
    {
        var business = await reference.BusinessAsync(ct);

        var query = data.Query<Quote>().Where(q => q.Type == t);
        if (!includeClosed)
            query = query.Where(q => q.Status == QuoteStatus.Open);
        search = TextSearch.Prepare(search);
        if (search is not null)
            query = query.Where(q => q.Number.Contains(search)
                || (q.CustomerName != null && q.CustomerName.Contains(search))
                || (q.CustomerDocument != null && q.CustomerDocument.Contains(search))
                || (q.CustomerPhone != null && q.CustomerPhone.Contains(search)));

        var rows = await data.ToListAsync(query.OrderByDescending(q => q.IssuedOn).ThenByDescending(q => q.Consecutive), ct);
        // State comes from aging against the business's today, so an open row past its validity
        // date shows as expired.
        var state = rows.Select(x => ToDto(x, Today(business))).ToList();
        // Paging happens in memory after the whole filtered list is loaded, so the total counts
        // every match. Paging is zero-based: page 2 with pageSize 20 skips 40 rows.
        return new PageResult<QuoteDto>(state.Skip(page * pageSize).Take(pageSize).ToList(), state.Count);
    }

    /// <summary>
    /// Lista cotizaciones y pedidos por fecha apli­cativa. El aging se evalúa en
    /// el horario del negocio para no mostrar falsamente caducado un documento
    /// emitido durante el día operativo.
    /// </summary>
    public async Task<PageResult<QuoteDto>> ListByDateAsync(
        QuoteType type, DateTime from, DateTime to, int page, int pageSize, CancellationToken ct)
    {
        var business = await reference.BusinessAsync(ct);

        // From is inclusive and to is exclusive, both read in the business's time zone.
        var fu = OpDay.ToUtcInstant(from, business.TimeZone);
        var tu = OpDay.ToUtcInstant(to, business.TimeZone);
        var query = data.Query<Quote>()
            .Where(q => q.Type == type && q.IssuedAtUtc >= fu && q.IssuedAtUtc < tu);

        var total = await data.CountAsync(query, ct);
        var today = Today(business);
        var rows = await data.ToListAsync(
            query.OrderByDescending(q => q.IssuedAtUtc).ThenByDescending(q => q.Consecutive)
                .Skip(page * pageSize).Take(pageSize), ct);
        return new PageResult<QuoteDto>(rows.Select(x => ToDto(x, today)).ToList(), total);
    }
}
