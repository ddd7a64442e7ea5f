using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>Tab Rotacion "Sin rotacion": a tracked/stock product with no
/// qualifying sale in the window (or never sold) and plain stock left.</summary>
public sealed record NoRotationRow(
    Guid ProductId,
    string? Code,
    string Name,
    string? Category,
    string? Unit,
    decimal Stock,
    decimal Cost,
    decimal Value,
    DateTime? LastSaleUtc);

/// <summary>
/// Rotation report for a window of Days, carrying the inventory totals together with the unsold
/// product rows.
/// </summary>
public sealed record InventoryRotationDto(
    int Days,
    decimal InventoryValue,
    decimal NoRotationValue,
    IReadOnlyList<NoRotationRow> Rows);

public sealed record RecipeLineDto(
    Guid ProductId,
    string? Code,
    string Name,
    string? Unit,
    decimal Quantity,
    decimal UnitCost,
    decimal Cost);

/// <summary>
/// Theoretical recipe cost of one product, with one Lines entry per ingredient.
/// </summary>
public sealed record RecipeCostDto(
    Guid ProductId,
    string Name,
    decimal RecipeYield,
    decimal Price,
    decimal NetPrice,
    decimal TheoreticalCost,
    decimal CostPercent,
    IReadOnlyList<RecipeLineDto> Lines);
