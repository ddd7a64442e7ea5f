using System;

namespace Lanverex.Contracts;

/// <summary>Presentación de un producto: unidad equivalente a <see cref="Factor"/> unidades del artículo base (ej. caja = 12).
/// <see cref="Purchase"/> indica si la presentación es de compra.</summary>
public sealed record PresentationDto(Guid? Id, string Name, decimal Factor, decimal Price, string Barcode, bool Purchase = false);
