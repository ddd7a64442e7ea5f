/*
 * Immutable records carrying stock data: a matrix of per-product rows with a warehouse list and an
 * integer total, and per-product availability split by branch and optionally by warehouse.
 */
namespace Lanverex.Contracts;

public sealed record StockMatrixDto(
    IReadOnlyList<StockByWarehouseDto> Warehouses,
    IReadOnlyList<StockMatrixRowDto> Rows,
    int Total);

public sealed record StockMatrixRowDto(
    Guid ProductId,
    string Code,
    string Name,
    string? Unit,
    string? Category,
    decimal Cost,
    decimal? MinStock,
    IReadOnlyList<decimal> Quantities,
    decimal Total,
    decimal Value);

public sealed record ProductAvailabilityDto(
    Guid ProductId,
    string Code,
    string Name,
    string? Unit,
    IReadOnlyList<BranchAvailabilityDto> Branches,
    bool AllWarehouses = true);

/// <summary>
/// Warehouses defaults to null when omitted, so the per-warehouse breakdown is optional.
/// </summary>
public sealed record BranchAvailabilityDto(
    Guid BranchId,
    string Branch,
    decimal Price,
    decimal Quantity,
    bool IsCurrent,
    IReadOnlyList<WarehouseAvailabilityDto>? Warehouses = null);

public sealed record WarehouseAvailabilityDto(
    Guid WarehouseId,
    string Warehouse,
    decimal Quantity,
    bool IsSales);
