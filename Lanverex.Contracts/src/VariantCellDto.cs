using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>Celda de la matriz de variantes: su código SKU, sus valores, su precio / stock / costo, sus códigos de barras y si está activa.</summary>
public sealed record VariantCellDto(Guid ProductId, string Code, string Value1, string Value2, decimal Price, decimal Stock, IReadOnlyList<string> Barcodes, bool IsActive, decimal Cost = 0);
