/*
 * Bundles product search text, optional filters, paging and sorting into one immutable record
 * where every parameter has a default.
 */
using System;

namespace Lanverex.Contracts;

/// <summary>
/// With no arguments, Skip is 0, Take is 50, IncludeInactive and SortDesc are false, and every
/// nullable filter is null.
/// </summary>
public sealed record ProductQuery(
    string? Search = null,
    Guid? CategoryId = null,
    bool IncludeInactive = false,
    int Skip = 0,
    int Take = 50,
    ProductStatusFilter? Status = null,
    Guid? BrandId = null,
    ProductType? Kind = null,
    bool? TracksLots = null,
    bool? TracksSerials = null,
    bool? QuickAccess = null,
    bool? TrackStock = null,
    StockFilter? Stock = null,
    bool? HasImage = null,
    SellBy? SellBy = null,
    bool? OnLabelScale = null,
    string? SortBy = null,
    bool SortDesc = false,
    Guid? WarehouseId = null,
    Guid? ParentId = null);
