using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Contingencia offline: bajar el paquete de ventas cuando no hay red y subir lo vendido
/// después (P3.26). El bloqueo de números y la resolución de duplicados viven en el servidor;
/// el canal de subida es el único que escribe la venta offline.
/// </summary>
public interface IOfflineClient
{
    /// <summary>
    /// Snapshot para modo offline emergente: catálogo activo, stock de la bodega,
    /// formas de pago, apartados y la tanda de números bloqueada para la caja.
    /// <paramref name="newBlock"/> libera la tanda y bloquea una nueva (al salir de la
    /// emergencia o entre jornadas). Solo sirve desde el servidor de la red local.
    /// </summary>
    Task<OfflineSnapshotDto> GetOfflineSnapshotAsync(Guid registerId, bool newBlock, CancellationToken ct = default);

    /// <summary>Subida normal: ventas (con <c>OfflineSaleRef</c>) y auditorías de debito.</summary>
    Task<OfflineUploadResult> UploadOfflineSalesAsync(OfflineUploadRequest request, CancellationToken ct = default);

    /// <summary>Importar desde archivo: misma validación que la subida (y el mismo contrato).</summary>
    Task<OfflineUploadResult> ImportOfflineSalesAsync(OfflineImportRequest request, CancellationToken ct = default);

    /// <summary>Subir auditorías de debito pendientes en una red estable.</summary>
    Task<OfflineAuditUploadResult> UploadOfflineAuditAsync(OfflineAuditUploadRequest request, CancellationToken ct = default);
}
