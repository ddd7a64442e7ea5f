using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>Petición de ajuste de inventario (entrada o salida manual): causa, notas y
/// líneas del ajuste.</summary>
public sealed record AdjustmentRequest(
    AdjustmentCause Cause,
    string Notes,
    IReadOnlyList<AdjustmentLineInput> Lines);

/// <summary>Línea de ajuste ya materializada, para los reportes: código y nombre del
/// artículo, delta y precio unitario.</summary>
public sealed record AdjustmentLineDto(string Code, string Name, decimal QuantityDelta, decimal UnitCost);

/// <summary>Ajuste ya materializado, para los reportes de inventario: correlativo, fecha,
/// causa, notas, usuario que lo registró y sus líneas.</summary>
public sealed record AdjustmentDto(
    Guid Id,
    string Number,
    DateTime OccurredUtc,
    AdjustmentCause Cause,
    string Notes,
    string User,
    IReadOnlyList<AdjustmentLineDto> Lines);

/// <summary>Una línea del kardex de un artículo: un movimiento con su documento de
/// origen, cantidad, costo unitario, los saldos en cantidad y costo promedio después del
/// movimiento, motivo, usuario y, opcionalmente, el almacén.</summary>
public sealed record KardexEntryDto(
    DateTime OccurredUtc,
    StockMovementKind Kind,
    string Document,
    decimal Quantity,
    decimal UnitCost,
    decimal Balance,
    decimal AverageCost,
    string Reason,
    string User,
    Guid? WarehouseId = null,
    string? Warehouse = null);

/// <summary>Kardex de un artículo en un período ya filtrado: cantidad del artículo al
/// inicio del período (<c>Opening</c>) y al final (<c>Closing</c>), costo promedio
/// ponderado vigente al cierre del período, las líneas del período en orden
/// de movimiento, y si el reporte se recortó por el tope de líneas.</summary>
public sealed record KardexDto(
    decimal Opening,
    decimal Closing,
    decimal AverageCost,
    IReadOnlyList<KardexEntryDto> Entries,
    bool Truncated);
