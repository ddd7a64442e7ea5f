using System.Collections.Concurrent;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using Sale = Lanverex.Domain.Sales.Sale;

namespace Lanverex.Application.Retail;

/// <summary>Cotizaciones, anticipos (apartados) y tarjetas de regalo.</summary>
public sealed partial class CommercialService
{
    /// <summary>Hoy en la hora y zona del negocio: la fecha de hoy depende de dónde esté implantado el
    /// cliente (Madrid, Lima, Bogotá…), no de la hora del servidor.</summary>
    private DateOnly Today(BusinessProfile business) => DateOnly.FromDateTime(clock.ToLocal(clock.UtcNow, business.TimeZoneId));

    private static QuoteDto ToDto(Quote q, DateOnly today) => new(
        q.Id, (QuoteType)q.Kind, q.Number, q.CreatedUtc, q.CustomerId, q.CustomerName, q.CustomerDocument, q.ValidUntil,
        q.Notes, q.UserName, (QuoteState)q.Status,
        q.Status == QuoteStatus.Open && q.IsExpired(today), q.SaleNumber, q.Total, Lines(q.Lines));

    private async Task<LayawayDto> ToDtoAsync(Layaway l, CancellationToken ct)
    {
        // Receipts belong to a layaway when their TargetId is the layaway's id.
        var receipts = await ReceiptsAsync(data.Query<CashReceipt>().Where(r => r.TargetId == l.Id), ct);
        return ToDto(l, receipts);
    }

    private static LayawayDto ToDto(Layaway l, IReadOnlyList<ReceiptDto> receipts) => new(
        l.Id, l.Number, l.CreatedUtc, l.CustomerId, l.CustomerName, l.CustomerDocument, l.DueOn, (LayawayState)l.Status, l.Total,
        l.Paid, l.Balance, l.SaleNumber, Lines(l.Lines), receipts, null);

    private static List<DocumentLineDto> Lines(IEnumerable<DocumentLine> lines) =>
        lines.OrderBy(x => x.LineNo).Select(x => new DocumentLineDto(x.LineNo, x.ProductId, x.ProductCode,
            x.ProductName, x.Unit, x.Quantity, x.UnitPrice, x.LineDiscount + x.TotalDiscountShare, x.Total)).ToList();

    private async Task<List<GiftCardDto>> GiftDtosAsync(IReadOnlyList<GiftCard> cards, CancellationToken ct)
    {
        // A set of distinct customer ids lets a single query fetch all owner names.
        var customers = cards.Where(c => c.CustomerId.HasValue).Select(c => c.CustomerId!.Value).ToHashSet();
        var names = (await data.ListAsync(data.Query<Customer>().Where(c => customers.Contains(c.Id))
            .Select(c => new { c.Id, c.Name }), ct)).ToDictionary(c => c.Id, c => c.Name);
        var today = Today(await reference.BusinessAsync(ct));
        // An unknown or absent customer gives a null owner name. A card is expired from the day
        // after ExpiresOn, as GiftCard.Redeem counts it.
        return cards.Select(c => new GiftCardDto(c.Id, c.Code, (GiftCardType)c.Kind, c.InitialAmount, c.Balance, c.ExpiresOn,
            c.CustomerId is { } id && names.TryGetValue(id, out var n) ? n : null, c.IssuedUtc, c.IsActive,
            c.ExpiresOn is { } exp && today > exp)).ToList();
    }

    /// <summary>Texto de un tope de caja: el monto, o "sin límite" cuando la caja no tiene límite — el
    /// panel no debe enseñarlo como si fuera un 0.</summary>
    internal static string Limit(decimal limit, bool unlimited) => unlimited ? "sin límite" : limit.ToString("N0");

    private async Task<Guid> SaveQuoteAsync(Actor actor, Guid draftId, SaveQuoteRequest r, CancellationToken ct)
    {
        actor.Require(QuotePermission(r.Type));
        var draft = await pos.RequireDraftAsync(actor, draftId, ct);
        // These checks run before a number is requested from the series.
        if (draft.Lines.Count == 0)
        {
            throw new AppException(AppErrorKind.Validation, "quote.empty", "No hay productos para cotizar.");
        }
        var customer = await RequireCustomerAsync(draft.CustomerId, ct);
        if (r.Type == QuoteType.Order && customer.IsFinalConsumer)
        {
            throw AppException.Conflict("quote.customer_required", "Para un pedido asigne el cliente (F3).");
        }
        var register = await reference.RegisterAsync(draft.RegisterId, ct);
        var number = await numbers.NextAsync(r.Type == QuoteType.Order ? SeriesKind.Order : SeriesKind.Quote, ct);
        var business = await reference.BusinessAsync(ct);
        var quote = new Quote((QuoteKind)r.Type, number, clock.UtcNow, customer.Id, customer.Name, customer.DocumentNumber,
            r.ValidUntil ?? (r.Type == QuoteType.Quote ? (DateOnly?)Today(business).AddDays(15) : null),
            r.Notes, actor.UserId, actor.DisplayName, register.BranchId);
        // Line snapshots take the draft's total discount so it can be shared across the lines.
        quote.SetLines(await SnapshotLinesAsync(draft, quote.Id, ct), draft.TotalDiscount);
        data.Add(quote);
        // The draft is removed by the same save that adds the quote.
        data.Remove(draft);
        await uow.SaveChangesAsync(ct);
        return quote.Id;
    }

}
