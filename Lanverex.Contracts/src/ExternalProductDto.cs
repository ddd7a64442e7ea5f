/*
 * Immutable records for external product, category and warehouse data, identified by Guid and
 * returned in generic pages.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Generic page wrapper: Datos holds the items of type T and Siguiente is nullable.
/// </summary>
public sealed record ExternalPage<T>(IReadOnlyList<T> Datos, string? Siguiente);

public sealed record ExternalProductDto(Guid Id, string Codigo, IReadOnlyList<string> CodigosBarras, string Nombre, Guid? CategoriaId, string Categoria, string Unidad, decimal Precio, string Impuesto, decimal ImpuestoPorcentaje, bool PorPeso, bool ControlaExistencias, Guid? ProductoPadreId, bool EsInsumo);
public sealed record ExternalCategoryDto(Guid Id, string Nombre);
public sealed record ExternalWarehouseDto(Guid Id, string Nombre, Guid SucursalId, string Sucursal, bool EsBodegaDeVenta);
