namespace Lanverex.Contracts;

/// <summary>Etiqueta de estante: un producto con su precio.</summary>
public sealed record ShelfTagDto(
    Guid ProductId, string Code, string Name, string Unit, decimal Price,
    string? Barcode, decimal? PricePerUnit, string? PricePerUnitLabel);

/// <summary>PLU de balanza exportado: archivo listo para importar.</summary>
public sealed record ScalePluExportDto(string FileName, string Content, int Products);

/// <summary>Peticion de etiquetas de estante. PriceListId opcional = precios de otra lista.</summary>
public sealed record ShelfTagsRequest(IReadOnlyList<Guid> ProductIds, Guid? PriceListId = null);
