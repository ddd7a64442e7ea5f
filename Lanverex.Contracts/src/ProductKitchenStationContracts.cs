using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// Defaults ask for the first 50 products from offset 0, with every filter unset.
/// </summary>
public sealed record ProductKitchenQuery(
    string? Search = null,
    Guid? CategoryId = null,
    Guid? StationId = null,
    bool OnlyWithoutKitchen = false,
    int Skip = 0,
    int Take = 50);

/// <param name="CategoryStationId">Cocina predeterminada de la categoría.</param>
/// <param name="StationId">Override de cocina del producto; null = hereda de la categoría.</param>
/// <param name="PrepMinutes">Override de tiempo de preparación (min) del producto; null = por estación.</param>
public sealed record ProductKitchenDto(
    Guid ProductId,
    string Code,
    string Name,
    string? Category,
    Guid? StationId,
    CourseKind Course,
    IReadOnlyList<Guid> ModifierGroupIds,
    bool SoldOut,
    Guid? CategoryStationId = null,
    int? PrepMinutes = null);

/// <summary>
/// Record equality compares Items by reference, not element by element.
/// </summary>
public sealed record ProductKitchenPageDto(
    IReadOnlyList<ProductKitchenDto> Items,
    int Total,
    int AllProducts,
    int WithoutKitchen);
