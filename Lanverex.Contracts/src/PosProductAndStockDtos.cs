using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// Every parameter after Category has a default, so a product built from the first nine alone is
/// Standard, with no image, no serial or lot tracking, no presentations and no cashier-set price.
/// </summary>
public sealed record PosProductDto(
    Guid Id,
    string Code,
    string Name,
    decimal Price,
    string Unit,
    SellBy SellBy,
    decimal Stock,
    bool TrackStock,
    string Category,
    ProductType Kind = ProductType.Standard,
    bool HasImage = false,
    string? ImageVersion = null,
    bool TracksSerials = false,
    bool TracksLots = false,
    bool IsIngredient = false,
    // Codificación múltiple: las alternativas de venta de este producto (caja y
    // pasabordo). Vacío cuando tiene una sola unidad de venta.
    IReadOnlyList<PosPresentationDto>? Presentations = null,
    // "Precio libre": Price 0 avisa al cliente de consultar; el cajero lo define.
    bool AsksPrice = false);

// Una codificación alternativa de venta: una caja con varias unidades con su
// propio precio de caja, o un código de barras de otro empaque (pasabordo).
// Factor es cuántas unidades base abarca; Price el precio de esa codificación.
public sealed record PosPresentationDto(
    Guid Id,
    string Name,
    decimal Factor,
    decimal Price,
    string? Barcode = null,
    // true: solo se compra (no se vende) — conserva el costo por caja y, con
    // piezas sueltas de stock, habilita el reempaque `bultos`.
    bool Purchase = false);

/// <summary>
/// Value is carried as given; nothing here derives it from Quantity and Cost.
/// </summary>
public sealed record StockDto(
    Guid ProductId,
    string Code,
    string Name,
    string Unit,
    string Category,
    decimal Quantity,
    decimal Cost,
    decimal Value);

/// <summary>
/// Units and Value are decimal so fractional quantities sum without truncation.
/// </summary>
public sealed record StockSummaryDto(
    int Products,
    decimal Units,
    decimal Value,
    int OutOfStock);
