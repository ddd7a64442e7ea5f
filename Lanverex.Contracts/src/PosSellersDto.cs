namespace Lanverex.Contracts;

using System.Collections.Generic;

/// <summary>
/// Catálogo de vendedores activos de un local, con el modo de asignación que aplica;
/// el POS lo usa para elegir el vendedor de la venta y para el desplegable de "vendedor
/// solicitante" en devoluciones y cobros de cupón/libre.
/// </summary>
public sealed record PosSellersDto(SellerModeKind Mode, IReadOnlyList<SellerOptionDto> Sellers);
