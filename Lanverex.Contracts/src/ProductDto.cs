namespace Lanverex.Contracts;

/// <summary>
/// Positional record, so arguments bind by order. Members after Stock have defaults and must stay
/// after the required ones, so callers can omit them. Record equality compares lists such as
/// Barcodes by reference, not by content. RecipeYield defaults to 1, meaning one unit of product
/// per batch.
/// </summary>
public sealed record ProductDto(
    Guid Id,
    string Code,
    string Name,
    Guid? CategoryId,
    string? CategoryName,
    string Unit,
    SellBy SellBy,
    Guid TaxRateId,
    string TaxName,
    decimal TaxPercent,
    decimal Price,
    decimal Cost,
    bool TrackStock,
    bool IsActive,
    bool IsQuickAccess,
    IReadOnlyList<string> Barcodes,
    decimal Stock,
    ProductType Kind = ProductType.Standard,
    Guid? ParentId = null,
    string? VariantLabel = null,
    string? Plu = null,
    bool HasImage = false,
    // ── Stock por producto (Standard) ──
    /// <summary>Stock mínimo.</summary>
    decimal? MinStock = null,
    /// <summary>Stock máximo de referencia (opcional).</summary>
    decimal? MaxStock = null,
    // ── Lotes y seriales ──
    bool TracksLots = false,
    bool TracksSerials = false,
    int WarrantyMonths = 0,
    IReadOnlyList<PresentationDto>? Presentations = null,
    IReadOnlyList<KitComponentDto>? Components = null,
    string? ImageVersion = null,
    Guid? BrandId = null,
    string? BrandName = null,
    /// <summary>Conjunto de impuestos adicionales del producto.
    /// null si el producto no tiene ninguno.</summary>
    AdditionalTaxesDto? AdditionalTaxes = null,
    // ── Receta / Producción ──
    /// <summary>True si es insumo: se usa en recetas.</summary>
    bool IsIngredient = false,
    /// <summary>Rendimiento de la receta: cantidad de producto que
    /// produce un lote.</summary>
    decimal RecipeYield = 1m,
    /// <summary>Costo FIFO actual de los lotes con stock.
    /// null si no hay lote con stock aún.</summary>
    decimal? FifoCost = null,
    bool ProducedInBatches = false,
    string? ScaleKey = null,
    bool AsksPrice = false,
    int VariantCount = 0,
    decimal? StockValue = null);
