namespace Lanverex.Contracts;

/// <summary>Línea de un comprobante, con su valor.</summary>
public sealed record VoucherLineDto(
    Guid ProductId,
    string Code,
    string Name,
    decimal Quantity,
    decimal UnitCost,
    decimal Total,
    string? LotNumber);

/// <summary>Comprobante de inventario registrado.</summary>
public sealed record VoucherDto(
    Guid Id,
    VoucherDirection Direction,
    string Number,
    DateTime OccurredUtc,
    VoucherConcept Concept,
    string? Notes,
    Guid WarehouseId,
    string Warehouse,
    string User,
    decimal Total,
    IReadOnlyList<VoucherLineDto> Lines);
