using Lanverex.Application.Abstractions;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;

namespace Lanverex.Application.Retail;

/// <summary>
/// Cómo se leyó un código de barras o capturado: el producto, la presentación
/// (<see cref="ProductPresentation"/>) si el código es de un envase, y la cantidad
/// y el precio incrustado si el código los lleva.
/// </summary>
public sealed record CodeMatch(Product Product, ProductPresentation? Presentation, decimal? Quantity = null, decimal? EmbeddedPrice = null);
