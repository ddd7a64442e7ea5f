using System;

namespace Lanverex.Contracts;

/// <summary>
/// Sugerencia de reorden: un producto cuyo stock está en (o por debajo de) su mínimo,
/// con una cantidad sugerida para reponer.
/// </summary>
public sealed record ReorderSuggestionDto(
    Guid ProductId,
    string Code,
    string Name,
    string Unit,
    decimal Stock,
    decimal? Min,
    decimal? Max,
    decimal SoldLast30Days,   // unidades vendidas en los últimos 30 días
    decimal Suggested,
    decimal LastCost,         // costo unitario de la última compra (orientativo)
    string LastSupplier       // nombre del proveedor de esa compra
);

/// <summary>Política de stock de un producto en un almacén (punto de pedido).</summary>
public sealed record StockPolicyDto(
    Guid Id,
    Guid ProductId,
    string Code,
    string Name,
    string Unit,
    Guid WarehouseId,
    string Warehouse,
    string Branch,
    decimal? Min,
    decimal? Max,
    decimal? ProductMin,
    decimal? ProductMax,
    decimal Stock);

/// <summary>Crea o actualiza la política de un producto en un almacén.</summary>
public sealed record SaveStockPolicyRequest(
    Guid ProductId,
    Guid WarehouseId,
    decimal? Min,
    decimal? Max);
