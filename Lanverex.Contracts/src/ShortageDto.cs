using System;

namespace Lanverex.Contracts;

/// <summary>Fila de un faltante de inventario, con el movimiento que lo originó y su resolución.</summary>
public sealed record ShortageDto(
    Guid Id,
    DateTime OccurredUtc,
    Guid ProductId,
    string Code,
    string Name,
    string Unit,
    Guid WarehouseId,
    string Warehouse,
    decimal Quantity,
    decimal BalanceAfter,
    decimal CurrentStock,
    StockMovementKind Movement,
    string Document,
    string User,
    ShortageState Status,
    DateTime? ResolvedUtc,
    string? ResolvedBy,
    string? Resolution);

/// <summary>
/// Request to resolve a shortage, carrying the note that explains its resolution; Note is declared
/// non-nullable.
/// </summary>
public sealed record ResolveShortageRequest(string Note);
