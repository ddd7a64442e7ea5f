/*
 * Immutable records carrying inventory-count data: a request to open a count for a warehouse with
 * an optional category, a product list and a stock flag, a scan entry, and a per-product count
 * line.
 */
namespace Lanverex.Contracts;

/// <summary>Apertura de corte de inventario.</summary>
public sealed record OpenCountRequest(
    Guid WarehouseId,
    Guid? CategoryId,
    IReadOnlyList<Guid> ProductIds,
    bool OnlyWithStock);

/// <summary>
/// A single scan carries a code, an optional product id and a quantity, and Replace is false when a
/// caller leaves it out.
/// </summary>
public sealed record CountScanRequest(
    string Code,
    Guid? ProductId,
    decimal Quantity,
    bool Replace = false);

/// <summary>Una línea del corte de inventario.</summary>
public sealed record CountLineDto(
    Guid ProductId,
    string Code,
    string Name,
    decimal Expected,
    decimal? Counted,
    decimal Difference,
    decimal UnitCost,
    DateTime? CountedUtc = null,
    Boolean NeedsAuthorization = false);
