namespace Lanverex.Contracts;

/// <summary>
/// Only GetBestSellersAsync and GetProfitAsync accept a SalesScope. The other reports take no scope
/// here. In both scoped methods, scope comes after the CancellationToken, so a caller that passes a
/// scope must either pass ct first or name the argument.
/// </summary>
public interface IProductReportsClient
{
    /// <summary>Productos más vendidos en el período <paramref name="from"/> — <paramref name="to"/>
    /// (ambos incluidos). <paramref name="scope"/> acota por empresa/sucursal/caja/usuario.</summary>
    Task<BestSellersDto> GetBestSellersAsync(DateOnly from, DateOnly to, int top = 50,
        CancellationToken ct = default, SalesScope? scope = null);

    /// <summary>Utilidad bruta por producto en el período. <paramref name="scope"/> acota el
    /// alcance (empresa/sucursal/caja/usuario), como el resto de reportes.</summary>
    Task<ProfitReportDto> GetProfitAsync(DateOnly from, DateOnly to,
        CancellationToken ct = default, SalesScope? scope = null);

    /// <summary>Inventario de dinero parado: sin movimiento en <paramref name="days"/> días.</summary>
    Task<InventoryRotationDto> GetNoRotationAsync(int days, CancellationToken ct = default);

    /// <summary>Costo de los platos vendidos en el período.</summary>
    Task<DishCostReportDto> GetDishCostAsync(DateOnly from, DateOnly to, CancellationToken ct = default);

    /// <summary>Reporte de licores del período.</summary>
    Task<LiquorReportDto> GetLiquorAsync(DateOnly from, DateOnly to, CancellationToken ct = default);

    /// <summary>Costo de la receta de un producto en el instante actual.</summary>
    Task<RecipeCostDto> GetRecipeCostAsync(Guid productId, CancellationToken ct = default);

    /// <summary>Tiempos de cocina promedio en el período.</summary>
    Task<KitchenTimesDto> GetKitchenTimesAsync(DateOnly from, DateOnly to, CancellationToken ct = default);
}
