using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Bandeja electrónica sobre las ventas.
/// </summary>
public interface IEInvoiceClient
{
    /// <summary>
    /// The registerId is optional.
    /// </summary>
    Task<EInvoiceStatusDto> GetStatusAsync(Guid? registerId = null, CancellationToken ct = default);

    // Configuración del proveedor.
    Task<EInvoiceSettingsDto> GetSettingsAsync(CancellationToken ct = default);
    /// <summary>
    /// Saving returns the stored settings. Run TestConnectionAsync afterwards to check them against
    /// the provider.
    /// </summary>
    Task<EInvoiceSettingsDto> SaveSettingsAsync(SaveEInvoiceSettingsRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Prueba la conexión con el proveedor.
    /// </summary>
    Task<EInvoiceTestResultDto> TestConnectionAsync(CancellationToken ct = default);

    /// <summary>Lista completa de rangos de numeración.</summary>
    Task<IReadOnlyList<NumberingRangeDto>> GetRangesAsync(CancellationToken ct = default);

    /// <summary>Resoluciones sincronizadas desde el proveedor.</summary>
    Task<IReadOnlyList<ProviderResolutionDto>> GetProviderResolutionsAsync(CancellationToken ct = default);

    /// <summary>Alta/edición del rango a mano.</summary>
    Task<NumberingRangeDto> SaveRangeAsync(Guid? id, SaveNumberingRangeRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Paged, with all filters carried in the query object.
    /// </summary>
    Task<PagedResult<ElectronicDocumentDto>> GetDocumentsAsync(ElectronicDocumentsQuery query,
        CancellationToken ct = default);

    /// <summary>
    /// Looks the document up by its sale id. Most other calls here take the document id instead.
    /// </summary>
    Task<ElectronicDocumentDto> GetDocumentForSaleAsync(Guid saleId, CancellationToken ct = default);

    /// <summary>Reintenta la emisión, con los datos del cliente corregidos si se dan.</summary>
    Task<ElectronicDocumentDto> RetryAsync(Guid documentId, EInvoiceCustomerInput? correctedCustomer = null,
        CancellationToken ct = default);

    /// <summary>Rangos en los que el comprobante puede tomar un nuevo folio.</summary>
    Task<EInvoiceRenumberInfoDto> GetRenumberInfoAsync(Guid documentId, CancellationToken ct = default);

    /// <summary>
    /// Cambia el folio del comprobante y lo reemite.
    /// </summary>
    Task<ElectronicDocumentDto> RenumberAsync(Guid documentId, RenumberEInvoiceRequest r,
        CancellationToken ct = default);

    /// <summary>
    /// Convierte una venta en factura de venta con datos del cliente.
    /// </summary>
    Task<ElectronicDocumentDto> ConvertToInvoiceAsync(Guid saleId, ConvertToInvoiceRequest request,
        CancellationToken ct = default);

    /// <summary>Reenvía el correo de un comprobante ya emitido.</summary>
    Task<SendResultDto> EmailAsync(Guid documentId, string email, CancellationToken ct = default);

    /// <summary>Correo del cliente para un reenvío, ya resuelto.</summary>
    Task<SaleEmailDto> GetSaleEmailAsync(Guid saleId, CancellationToken ct = default);

    /// <summary>Reenvía el correo ELECTRÓNICO de la venta (no el ticket impreso).</summary>
    Task<SendResultDto> ResendSaleEmailAsync(Guid saleId, ResendSaleEmailRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Raw XML bytes of an issued document, keyed by document id.
    /// </summary>
    Task<byte[]> DownloadXmlAsync(Guid documentId, CancellationToken ct = default);
    /// <summary>
    /// Exchanges recorded for one document, keyed by document id.
    /// </summary>
    Task<IReadOnlyList<ElectronicExchangeDto>> GetExchangesAsync(Guid documentId, CancellationToken ct = default);

    /// <summary>Define si la caja envía por defecto sus ventas a la DIAN.</summary>
    Task SetRegisterDefaultAsync(Guid registerId, bool sendToDian, CancellationToken ct = default);
}
