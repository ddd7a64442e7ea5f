using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// Input line for bulk stock adjustment.
/// Identifies product by ProductoId, Codigo, or CodigoBarras.
/// </summary>
public sealed record ExternalAdjustmentLine(
    Guid? ProductoId,
    string? Codigo,
    string? CodigoBarras,
    decimal Cantidad
);

/// <summary>
/// Request body for bulk stock adjustment.
/// </summary>
public sealed record ExternalAdjustmentRequest(
    Guid? BodegaId,
    string? Notas,
    IReadOnlyList<ExternalAdjustmentLine> Lineas
);

/// <summary>
/// Response line per adjusted product.
/// </summary>
public sealed record ExternalAdjustmentLineDto(
    Guid ProductoId,
    string Codigo,
    decimal Anterior,
    decimal Nueva,
    decimal Diferencia
);

/// <summary>
/// Response for bulk stock adjustment.
/// </summary>
public sealed record ExternalAdjustmentDto(
    Guid? Id,
    string Numero,
    Guid BodegaId,
    DateTime Fecha,
    IReadOnlyList<ExternalAdjustmentLineDto> Lineas
);
