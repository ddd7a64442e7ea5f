using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <param name="Presentations">
/// Presentaciones del producto (opcional).
/// </param>
public sealed record SaveProductRequest(
    string Code,
    string Name,
    Guid? CategoryId,
    string Unit,
    SellBy SellBy,
    Guid TaxRateId,
    decimal Price,
    decimal Cost,
    bool TrackStock,
    bool IsActive,
    bool IsQuickAccess,
    IReadOnlyList<string> Barcodes,
    string? Plu = null,
    decimal? MinStock = null,
    decimal? MaxStock = null,
    bool TracksLots = false,
    bool TracksSerials = false,
    int WarrantyMonths = 0,
    IReadOnlyList<PresentationDto>? Presentations = null,
    Guid? BrandId = null,
    AdditionalTaxesDto? AdditionalTaxes = null,
    bool IsIngredient = false,
    string? ScaleKey = null,
    bool? SendToScale = null,
    bool AsksPrice = false);

/// <summary>
/// Impuestos adicionales: bebidas alcohólicas, bebidas azucaradas y
/// ultraprocesados.
/// </summary>
public sealed record AdditionalTaxesDto(
    bool Liquor,
    decimal LiquorPerUnit,
    bool SugaryDrink,
    decimal SugaryDrinkPerUnit,
    bool UltraProcessed,
    decimal UltraProcessedPercent)
{
    /// <summary>
    /// Shared instance with every flag off and every amount zero, so Any is false. Record equality
    /// makes any all-false, all-zero DTO equal to it, but one with flags off and a nonzero amount
    /// is not, even though Any stays false.
    /// </summary>
    public static AdditionalTaxesDto None { get; } = new(false, 0m, false, 0m, false, 0m);
    /// <summary>⇒ true si al menos uno de los impuestos extra aplica.</summary>
    public bool Any => Liquor || SugaryDrink || UltraProcessed;
}
