namespace Lanverex.Application.Reporting.Documents;

using Lanverex.Contracts;

/// <summary>
/// Los datos de una etiqueta: el producto leído, el importe que hay que dibujar y las copias pedidas.
/// </summary>
public sealed record ProductLabelData(
    Guid ProductId, string? Code, string? Barcode, string Name,
    decimal Price, decimal? PreviousPrice, string? Unit, decimal? UnitPrice, string UnitPriceText,
    string? Category, string? Brand, string? Variant, string? Plu,
    byte[]? Photo, bool ShowPrice, int Copies, DocumentFrame? Frame);
