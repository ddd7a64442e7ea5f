namespace Lanverex.Contracts;

/// <summary>
/// Contrato del cliente del catálogo de productos (servidor, remoto o directo —
/// aquí no se sabe dónde está la base—).
/// </summary>
public interface ICatalogClient
{
    /// <summary>Lista las tasas de impuesto del catálogo.</summary>
    Task<IReadOnlyList<TaxRateDto>> GetTaxesAsync(CancellationToken ct = default);

    /// <summary>
    /// Crea (id nulo) o actualiza (id = tasa existente) una tasa de impuesto.
    /// </summary>
    Task<TaxRateDto> SaveTaxAsync(Guid? id, SaveTaxRateRequest request,
        CancellationToken ct = default);

    /// <summary>Lista las categorías del catálogo.</summary>
    Task<IReadOnlyList<CategoryDto>> GetCategoriesAsync(CancellationToken ct = default);

    /// <summary>
    /// Crea (id nulo) o actualiza (id = categoría existente) una categoría.
    /// </summary>
    Task<CategoryDto> SaveCategoryAsync(Guid? id, SaveCategoryRequest request,
        CancellationToken ct = default);

    /// <summary>Consulta paginada de productos (búsqueda + filtro por inactivos).</summary>
    Task<PagedResult<ProductDto>> GetProductsAsync(ProductQuery query,
        CancellationToken ct = default);

    /// <summary>Devuelve un producto por id.</summary>
    Task<ProductDto> GetProductAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Crea (id nulo) o actualiza (id = producto existente) un producto.
    /// </summary>
    Task<ProductDto> SaveProductAsync(Guid? id, SaveProductRequest request,
        CancellationToken ct = default);

    /// <summary>Exporta el catálogo completo: Excel si la flag es verdadera; CSV si no.</summary>
    Task<byte[]> ExportProductsAsync(bool excel, CancellationToken ct = default);

    /// <summary>Importa un archivo CSV o Excel del catálogo; reporta filas creadas y actualizadas.</summary>
    Task<ImportResultDto> ImportProductsAsync(Stream content, string fileName,
        CancellationToken ct = default);

    /// <summary>Busca productos activos del catálogo (filtro de texto) para el POS; <paramref name="mode" /> elige el modo de búsqueda.</summary>
    Task<IReadOnlyList<PosProductDto>> SearchPosProductsAsync(string text, int take = 30,
        CancellationToken ct = default, Guid? categoryId = null, string? mode = null,
        Guid? registerId = null);

    /// <summary>Acceso rápido del POS: el producto cuyo código coincide exactamente (sin distinguir mayúsculas); lista vacía si no hay ninguno.</summary>
    public async Task<IReadOnlyList<PosProductDto>> FindPosProductByCodeAsync(string code,
        CancellationToken ct = default)
    {
        // Default body for clients that don't override it. Up to five candidates come from the
        // search in exact mode and are filtered again here, so the result never depends on how
        // that mode matches.
        var hits = await SearchPosProductsAsync(code, 5, ct, mode: "exact");
        // The code is compared trimmed and ignoring case. When several candidates match, only the
        // first in the returned order is kept, so the list holds zero or one product.
        return hits
            .Where(p => string.Equals(p.Code, code.Trim(), StringComparison.OrdinalIgnoreCase))
            .Take(1)
            .ToList();
    }

    /// <summary>Productos del acceso rápido del POS; vacío si no hay lista configurada. En modo descuento la lleva la caja (si no, la primera disponible).</summary>
    Task<IReadOnlyList<PosProductDto>> GetQuickProductsAsync(CancellationToken ct = default,
        Guid? registerId = null);
}
