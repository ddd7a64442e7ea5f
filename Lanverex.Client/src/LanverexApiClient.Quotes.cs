/*
 * Groups calls for quotes, layaways, customer accounts and credit terms, gift cards, and receipts
 * with their printable forms. POS drafts link them: a draft can be saved as a quote or turned into
 * a layaway, and a quote can be loaded back into a draft. Lists send optional filters through
 * QueryString with a take of 300 by default, while lookups by code or number escape the text
 * before placing it in the route.
 */
namespace Lanverex.Client;

using Lanverex.Contracts;
using System.Net.Http;

public sealed partial class LanverexApiClient
{
    public Task<QuoteDto> SaveQuoteFromDraftAsync(Guid draftId, SaveQuoteRequest r, CancellationToken ct = default)
        => SendAsync<QuoteDto>(HttpMethod.Post, $"{ApiBasePath}/pos/draft/{draftId}/quote", r, ct);

    /// <summary>
    /// openOnly is required and comes first, then search and type; ct sits between type and the
    /// date filters, so from, to and take are usually passed by name.
    /// </summary>
    public Task<IReadOnlyList<QuoteDto>> GetQuotesAsync(bool openOnly, string? search = null, QuoteType? type = null, CancellationToken ct = default, DateOnly? from = null, DateOnly? to = null, int take = 300)
        => GetAsync<IReadOnlyList<QuoteDto>>($"{ApiBasePath}/quotes{QueryString(("openOnly", openOnly), ("search", search), ("type", type), ("from", from), ("to", to), ("take", take))}", ct);

    public Task<QuoteDto> GetQuoteAsync(Guid id, CancellationToken ct = default)
        => GetAsync<QuoteDto>($"{ApiBasePath}/quotes/{id}", ct);

    /// <summary>
    /// Both ids are in the route and no request object is sent; the result is a DraftDto, not a
    /// QuoteDto.
    /// </summary>
    public Task<DraftDto> LoadQuoteAsync(Guid draftId, Guid quoteId, CancellationToken ct = default)
        => SendAsync<DraftDto>(HttpMethod.Post, $"{ApiBasePath}/pos/draft/{draftId}/load-quote/{quoteId}", null, ct);

    /// <summary>Anula una cotización (o proforma).</summary>
    public Task<QuoteDto> CancelQuoteAsync(Guid id, CancellationToken ct = default)
        => SendAsync<QuoteDto>(HttpMethod.Post, $"{ApiBasePath}/quotes/{id}/cancel", null, ct);

    /// <summary>
    /// Posts the request to the draft's layaway route and returns a LayawayDto.
    /// </summary>
    public Task<LayawayDto> CreateLayawayFromDraftAsync(Guid draftId, CreateLayawayRequest r, CancellationToken ct = default)
        => SendAsync<LayawayDto>(HttpMethod.Post, $"{ApiBasePath}/pos/draft/{draftId}/layaway", r, ct);

    /// <summary>
    /// Same shape as GetQuotesAsync, with stage in place of type.
    /// </summary>
    public Task<IReadOnlyList<LayawayDto>> GetLayawaysAsync(bool openOnly, string? search = null, CancellationToken ct = default, LayawayStage? stage = null, DateOnly? from = null, DateOnly? to = null, int take = 300)
        => GetAsync<IReadOnlyList<LayawayDto>>($"{ApiBasePath}/layaways{QueryString(("openOnly", openOnly), ("search", search), ("stage", stage), ("from", from), ("to", to), ("take", take))}", ct);

    /// <summary>Conteo basura/moroso/recuperada sobre TODOS (ignora stage/take).</summary>
    public Task<LayawayCountsDto> GetLayawayCountsAsync(string? search = null, DateOnly? from = null, DateOnly? to = null, CancellationToken ct = default)
        => GetAsync<LayawayCountsDto>($"{ApiBasePath}/layaways/counts{QueryString(("search", search), ("from", from), ("to", to))}", ct);

    public Task<LayawayDto> GetLayawayAsync(Guid id, CancellationToken ct = default)
        => GetAsync<LayawayDto>($"{ApiBasePath}/layaways/{id}", ct);

    public Task<LayawayDto> PayLayawayAsync(Guid id, ReceivePaymentRequest r, CancellationToken ct = default)
        => SendAsync<LayawayDto>(HttpMethod.Post, $"{ApiBasePath}/layaways/{id}/payments", r, ct);

    /// <summary>
    /// registerId goes into the query string and no request object is sent; completing returns a
    /// SaleDto rather than the layaway.
    /// </summary>
    public Task<SaleDto> CompleteLayawayAsync(Guid id, Guid registerId, CancellationToken ct = default)
        => SendAsync<SaleDto>(HttpMethod.Post, $"{ApiBasePath}/layaways/{id}/complete{QueryString(("registerId", registerId))}", null, ct);

    public Task<LayawayDto> CancelLayawayAsync(Guid id, CancelLayawayRequest r, CancellationToken ct = default)
        => SendAsync<LayawayDto>(HttpMethod.Post, $"{ApiBasePath}/layaways/{id}/cancel", r, ct);

    public Task<CustomerAccountDto> GetCustomerAccountAsync(Guid customerId, CancellationToken ct = default)
        => GetAsync<CustomerAccountDto>($"{ApiBasePath}/customers/{customerId}/account", ct);

    /// <summary>
    /// Shares ReceivePaymentRequest with PayLayawayAsync but returns a ReceiptDto instead of a
    /// LayawayDto.
    /// </summary>
    public Task<ReceiptDto> PayCustomerAccountAsync(Guid customerId, ReceivePaymentRequest r, CancellationToken ct = default)
        => SendAsync<ReceiptDto>(HttpMethod.Post, $"{ApiBasePath}/customers/{customerId}/payments", r, ct);

    public Task<IReadOnlyList<ReceivableRowDto>> GetReceivablesAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<ReceivableRowDto>>($"{ApiBasePath}/receivables", ct);

    /// <summary>
    /// Uses the non-generic SendAsync, so this call returns no deserialized result.
    /// </summary>
    public Task SetCreditTermsAsync(Guid customerId, SetCreditTermsRequest r, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, $"{ApiBasePath}/customers/{customerId}/terms", r, ct);

    // ---- Vales de regalo ----

    public Task<IReadOnlyList<GiftCardDto>> GetGiftCardsAsync(string? search = null, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<GiftCardDto>>($"{ApiBasePath}/gift-cards{QueryString(("search", search))}", ct);

    /// <summary>
    /// Uri.EscapeDataString keeps characters such as '/', '?' or '#' in the code from changing the
    /// route or starting a query or fragment.
    /// </summary>
    public Task<GiftCardDto> GetGiftCardAsync(string code, CancellationToken ct = default)
        => GetAsync<GiftCardDto>($"{ApiBasePath}/gift-cards/code/{Uri.EscapeDataString(code)}", ct);

    public Task<GiftCardDto> IssueGiftCardAsync(IssueGiftCardRequest r, CancellationToken ct = default)
        => SendAsync<GiftCardDto>(HttpMethod.Post, $"{ApiBasePath}/gift-cards", r, ct);

    /// <summary>
    /// Deactivation is addressed by Guid, while GetGiftCardAsync looks a card up by its text code.
    /// </summary>
    public Task<GiftCardDto> DeactivateGiftCardAsync(Guid id, CancellationToken ct = default)
        => SendAsync<GiftCardDto>(HttpMethod.Post, $"{ApiBasePath}/gift-cards/{id}/deactivate", null, ct);

    // ---- Estado de cuenta / recibos ---------------------------------------

    public Task<PrintDocumentDto> GetReceiptPrintAsync(Guid receiptId, CancellationToken ct = default)
        => GetAsync<PrintDocumentDto>($"{ApiBasePath}/receipts/{receiptId}/print", ct);

    /// <summary>
    /// The receipt number is escaped the same way as gift card codes, so it stays a single path
    /// segment.
    /// </summary>
    public Task<ReceiptDto> GetReceiptAsync(string number, CancellationToken ct = default)
        => GetAsync<ReceiptDto>($"{ApiBasePath}/receipts/number/{Uri.EscapeDataString(number)}", ct);

    public Task<PrintDocumentDto> GetQuotePrintAsync(Guid quoteId, CancellationToken ct = default)
        => GetAsync<PrintDocumentDto>($"{ApiBasePath}/quotes/{quoteId}/print", ct);

    public Task<PrintDocumentDto> GetLayawayPrintAsync(Guid layawayId, CancellationToken ct = default)
        => GetAsync<PrintDocumentDto>($"{ApiBasePath}/layaways/{layawayId}/print", ct);
}
