using System;
using System.Collections.Generic;

namespace Lanverex.Contracts
{
    /// <summary>Un registro de stock por (producto, ubicación) devuelto por consultas externas.</summary>
    public sealed record ExternalStockDto(
        Guid ProductoId,
        string Codigo,
        Guid BodegaId,
        string Bodega,
        decimal Cantidad);

    /// <summary>Una línea de un movimiento externo — se resuelve por ProductoId, Codigo o CodigoBarras.</summary>
    public sealed record ExternalMovementLine(
        Guid? ProductoId,
        string? Codigo,
        string? CodigoBarras,
        decimal Cantidad,
        decimal? CostoUnitario = null);

    /// <summary>
    /// Solicitud genérica para registrar un movimiento de inventario desde la plataforma web.
    /// Tipo es el código del tipo en DB_Tipo_Movimiento ("AJUSTE", "INGRESO", etc.) y
    /// Concepto el código del concepto hijo ("5.1.1", "9.3.2"). Sin códigos fijos en el
    /// backend: quien llama decide el catálogo que expone su UI.
    /// </summary>
    public sealed record ExternalMovementRequest(
        string Tipo,
        string Concepto,
        Guid? BodegaId,
        string? Notas,
        IReadOnlyList<ExternalMovementLine>? Lineas);

    /// <summary>Línea de un movimiento externo ya contabilizado, devuelta tal cual se almacenó.</summary>
    public sealed record ExternalDocumentLineDto(
        Guid ProductoId,
        string Codigo,
        decimal Cantidad);

    /// <summary>
    /// Documento de inventario tal como quedó en la DB después de registrar un movimiento
    /// externo. Lo devuelve el backend con el Numero final y la BodegaId efectiva (la que
    /// resolvió el backend si la solicitud no la traía).
    /// </summary>
    public sealed record ExternalMovementDto(
        Guid Id,
        string Numero,
        string Tipo,
        string Concepto,
        Guid BodegaId,
        DateTime Fecha,
        IReadOnlyList<ExternalDocumentLineDto> Lineas);
}
