using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Equipo fiscal: documentos pendientes de imprimir y su confirmación o fallo.
/// </summary>
public interface IFiscalDeviceClient
{
    /// <summary>
    /// Documentos a la espera en una caja.
    /// </summary>
    Task<IReadOnlyList<FiscalDevicePendingDto>> GetPendingAsync(Guid registerId, CancellationToken ct = default);

    /// <summary>Documento fiscal de una venta, listo para imprimir.</summary>
    Task<FiscalDocumentDto> GetDocumentAsync(Guid saleId, CancellationToken ct = default);

    /// <summary>
    /// Confirm and fail are keyed by the sale id, the same id GetDocumentAsync takes, not by a
    /// document id.
    /// </summary>
    Task ConfirmAsync(Guid saleId, ConfirmFiscalDeviceRequest request, CancellationToken ct = default);
    Task FailAsync(Guid saleId, FailFiscalDeviceRequest request, CancellationToken ct = default);
}
