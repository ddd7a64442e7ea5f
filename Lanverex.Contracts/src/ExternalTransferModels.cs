using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// Input line for bulk inter-warehouse transfer.
/// Identifies product by ProductoId, Codigo, or CodigoBarras.
/// </summary>
public sealed record ExternalTransferLine(
    Guid? ProductoId,
    string? Codigo,
    string? CodigoBarras,
    decimal Cantidad
);

/// <summary>
/// Request body for bulk inter-warehouse transfer.
/// </summary>
public sealed record ExternalTransferRequest(
    Guid OrigenId,
    Guid DestinoId,
    string? Notas,
    IReadOnlyList<ExternalTransferLine> Lineas
);
