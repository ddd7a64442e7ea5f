/*
 * Immutable records carry admin data for categories, products, print routes and modifier options.
 * Query, input and request records sit beside list-item, option, page and result records. Only
 * ProductOptionDto adds behaviour, with its own text formatting.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

// ── Categorías ──────────────────────────────────────────────────────────────

public sealed record CategoryListItemDto(
    Guid Id,
    string Code,
    string Name,
    bool IsActive,
    int ProductCount,
    int SortOrder,
    Guid? ParentId,
    IReadOnlyList<Guid> KitchenStationIds,
    bool IsReserved = false);

/// <summary>
/// Callers that omit paging get Skip 0, Take 100 and a null Search.
/// </summary>
public sealed record CategoriesQuery(
    string? Search = null,
    int Skip = 0,
    int Take = 100);

/// <summary>
/// Unlike the list item, Id is nullable here, and there are no Code, ProductCount or IsReserved
/// fields.
/// </summary>
public sealed record SaveCategoryInput(
    Guid? Id,
    string Name,
    bool IsActive,
    int SortOrder,
    Guid? ParentId,
    IReadOnlyList<Guid> KitchenStationIds);

public sealed record CategoryOptionDto(
    Guid Id,
    string Code,
    string Name,
    Guid? ParentId);

// ── Productos ───────────────────────────────────────────────────────────────

public sealed record ProductListItemDto(
    Guid Id,
    string Code,
    string Name,
    string? Description,
    string? Category,
    Guid? CategoryId,
    decimal Price,
    decimal Cost,
    decimal TaxRate,
    bool IsActive,
    bool AppliesFees,
    string? PrinterIp,
    int? PrinterPort,
    string? Container,
    string? Kitchen,
    IReadOnlyList<Guid> ModifierGroupIds,
    bool IsInStock = true,
    int? PrepMinutes = null);

public sealed record ProductOptionDto(
    Guid Id,
    string Code,
    string Name,
    decimal Price,
    Guid? CategoryId,
    string? Category)
{
    /// <summary>
    /// Formats as the name followed by the code in parentheses; for example, Name "Soup" and Code
    /// "P01" give "Soup (P01)".
    /// </summary>
    public override string ToString() => $"{Name} ({Code})";
}

public sealed record PrintRouteProductRowDto(
    Guid ProductId,
    string Code,
    string Name,
    string? Category,
    string? CurrentPrinter,
    int? CurrentPort,
    IReadOnlyList<Guid> ModifierGroupIds);

/// <summary>
/// Holds two separate counts, CatalogTotal and Total, beside the returned Items.
/// </summary>
public sealed record ProductPrintRoutesPageDto(
    IReadOnlyList<PrintRouteProductRowDto> Items,
    int CatalogTotal,
    int Total);

public sealed record ApplyPrintRouteRequest(
    IReadOnlyList<Guid> ProductIds,
    string PrinterIp,
    int PrinterPort);

/// <summary>
/// Holds three counts: Updated, Missing and Requested.
/// </summary>
public sealed record ApplyPrintRouteResult(
    int Updated,
    int Missing,
    int Requested);

// ── Guarnición (modifier options) ───────────────────────────────────────────

public sealed record ModifierOptionListItemDto(
    Guid Id,
    string Name,
    decimal Price,
    bool IsActive,
    int SortOrder);

public sealed record ModifierGroupOptionsDto(
    Guid ModifierGroupId,
    string ModifierGroupName,
    bool IsRequired,
    bool PerPerson,
    decimal PricePerPerson,
    bool IsEmbedded,
    Guid ProductId,
    string ProductCode,
    string ProductName,
    IReadOnlyList<ModifierOptionListItemDto> Options);

/// <summary>
/// When omitted, ProductId defaults to null and Quantity to 0m.
/// </summary>
public sealed record SaveModifierOptionInput(
    Guid? Id,
    string Name,
    decimal Price,
    bool IsActive,
    Guid? ProductId = null,
    decimal Quantity = 0m);
