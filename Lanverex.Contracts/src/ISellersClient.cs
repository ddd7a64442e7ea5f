namespace Lanverex.Contracts;

/// <summary>Vendedores y sus reglas. Identidad y metas son del ERP — aquí sólo está la
/// decisión de qué permisos del vendedor se prestan al cajero frente al cliente.</summary>
public interface ISellersClient
{
    Task<IReadOnlyList<SellerDto>> GetSellersAsync(CancellationToken ct = default);
    Task<SellerDto> SaveSellerAsync(Guid? id, SaveSellerRequest request, CancellationToken ct = default);

    /// <summary>Vendedores para el selector del POS y la pestaña Vendedores de reportes;
    /// cada uno viaja con su caja y sus metas del mes actual.</summary>
    Task<PosSellersDto> GetPosSellersAsync(Guid? registerId, CancellationToken ct = default);

    /// <summary>
    /// Goals are looked up by year and month together.
    /// </summary>
    Task<SellerGoalsDto> GetSellerGoalsAsync(int year, int month, CancellationToken ct = default);
    /// <summary>
    /// Returns the goals as stored after saving.
    /// </summary>
    Task<SellerGoalsDto> SaveSellerGoalsAsync(SaveSellerGoalsRequest request, CancellationToken ct = default);
}
