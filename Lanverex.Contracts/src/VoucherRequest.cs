namespace Lanverex.Contracts;

/// <summary>Línea de comprobante de inventario (entrada/salida/ajuste).</summary>
public sealed record VoucherLineInput(
    Guid ProductId,
    decimal Quantity,
    decimal? UnitCost = null,
    string? LotNumber = null,
    DateOnly? ExpiresOn = null,
    IReadOnlyList<string>? Serials = null);

/// <summary>
/// Comprobante de inventario: entrada manual, salida manual, ajuste o merma.
/// </summary>
public sealed record VoucherRequest(
    VoucherDirection Direction,
    VoucherConcept Concept,
    Guid? WarehouseId,
    string? Notes,
    IReadOnlyList<VoucherLineInput> Lines,
    Guid? HeldId = null);
