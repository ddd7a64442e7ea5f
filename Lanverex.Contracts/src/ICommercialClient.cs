using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Comercial: cotizaciones, apartados, cuenta y crédito del cliente,
/// recibos de caja y tarjetas de regalo.
/// </summary>
public interface ICommercialClient
{
    // Cotizaciones
    Task<QuoteDto> SaveQuoteFromDraftAsync(Guid draftId, SaveQuoteRequest request, CancellationToken ct = default);
    /// <summary>
    /// Results are capped at take rows, 300 by default. The ct argument sits before from, to and
    /// take, so pass those by name.
    /// </summary>
    Task<IReadOnlyList<QuoteDto>> GetQuotesAsync(bool openOnly, string? search = null,
        QuoteType? type = null, CancellationToken ct = default,
        DateOnly? from = null, DateOnly? to = null, int take = 300);
    Task<QuoteDto> GetQuoteAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Loads the quote into the given sale draft and returns that draft, not the quote.
    /// </summary>
    Task<DraftDto> LoadQuoteAsync(Guid draftId, Guid quoteId, CancellationToken ct = default);
    Task<QuoteDto> CancelQuoteAsync(Guid id, CancellationToken ct = default);

    /// <summary>Crea una cotización sin partir de un borrador de venta.</summary>
    Task<QuoteDto> CreateQuoteAsync(SaveQuoteSheetRequest request, CancellationToken ct = default);

    /// <summary>Precio del producto para el cliente.</summary>
    Task<CustomerPriceDto> GetCustomerPriceAsync(Guid productId, Guid? customerId, CancellationToken ct = default);

    // Apartados
    Task<LayawayDto> CreateLayawayFromDraftAsync(Guid draftId, CreateLayawayRequest request, CancellationToken ct = default);
    /// <summary>
    /// The cap is again 300 rows by default. Stage, dates and take come after ct, so pass them by
    /// name. Totals come from GetLayawayCountsAsync, not from this page.
    /// </summary>
    Task<IReadOnlyList<LayawayDto>> GetLayawaysAsync(bool openOnly, string? search = null,
        CancellationToken ct = default, LayawayStage? stage = null,
        DateOnly? from = null, DateOnly? to = null, int take = 300);

    /// <summary>Totales de los apartados con los mismos filtros, no de la página.</summary>
    Task<LayawayCountsDto> GetLayawayCountsAsync(string? search = null,
        DateOnly? from = null, DateOnly? to = null, CancellationToken ct = default);
    Task<LayawayDto> GetLayawayAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Layaway payments and account payments share ReceivePaymentRequest. This one returns the
    /// layaway, and the account payment returns a receipt.
    /// </summary>
    Task<LayawayDto> PayLayawayAsync(Guid id, ReceivePaymentRequest request, CancellationToken ct = default);
    /// <summary>
    /// Completing a layaway needs a register and returns the resulting sale.
    /// </summary>
    Task<SaleDto> CompleteLayawayAsync(Guid id, Guid registerId, CancellationToken ct = default);
    Task<LayawayDto> CancelLayawayAsync(Guid id, CancelLayawayRequest request, CancellationToken ct = default);

    // Crédito y cuenta
    Task<CustomerAccountDto> GetCustomerAccountAsync(Guid customerId, CancellationToken ct = default);
    /// <summary>
    /// The account payment returns a ReceiptDto, whose id GetReceiptPrintAsync takes for printing.
    /// </summary>
    Task<ReceiptDto> PayCustomerAccountAsync(Guid customerId, ReceivePaymentRequest request, CancellationToken ct = default);

    /// <summary>Clientes con saldo pendiente.</summary>
    Task<IReadOnlyList<ReceivableRowDto>> GetReceivablesAsync(CancellationToken ct = default);

    /// <summary>Plazo y límite del cupo crediticio de un cliente.</summary>
    Task SetCreditTermsAsync(Guid customerId, SetCreditTermsRequest request, CancellationToken ct = default);

    // Tarjetas de regalo
    Task<IReadOnlyList<GiftCardDto>> GetGiftCardsAsync(string? search = null, CancellationToken ct = default);
    /// <summary>
    /// Looks a card up by its code. Deactivation takes the card's Guid id instead.
    /// </summary>
    Task<GiftCardDto> GetGiftCardAsync(string code, CancellationToken ct = default);
    Task<GiftCardDto> IssueGiftCardAsync(IssueGiftCardRequest request, CancellationToken ct = default);
    Task<GiftCardDto> DeactivateGiftCardAsync(Guid id, CancellationToken ct = default);
    /// <summary>Documento del recibo listo para imprimir.</summary>
    Task<PrintDocumentDto> GetReceiptPrintAsync(Guid receiptId, CancellationToken ct = default);

    /// <summary>Recibo por número, para la reimpresión. Null si no existe.</summary>
    Task<ReceiptDto?> GetReceiptAsync(string number, CancellationToken ct = default);

    /// <summary>Documento de cotización listo para imprimir.</summary>
    Task<PrintDocumentDto> GetQuotePrintAsync(Guid quoteId, CancellationToken ct = default);

    /// <summary>Documento de apartado listo para imprimir.</summary>
    Task<PrintDocumentDto> GetLayawayPrintAsync(Guid layawayId, CancellationToken ct = default);
}
