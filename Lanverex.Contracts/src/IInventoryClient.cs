/*
 * Declares the basic inventory contract: paged stock, a stock summary, registering and listing
 * purchases and adjustments, and the kardex (stock movement record) of a product.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>Inventario básico: existencias, compras, ajustes y kardex.</summary>
public interface IInventoryClient
{
    /// <summary>
    /// Paging is by skip and take, and onlyWithStock narrows the rows.
    /// </summary>
    Task<PagedResult<StockDto>> GetStockAsync(string search, bool onlyWithStock, int skip, int take, CancellationToken ct = default);

    /// <summary>
    /// The warehouse is optional and defaults to null.
    /// </summary>
    Task<StockSummaryDto> GetStockSummaryAsync(Guid? warehouseId = null, CancellationToken ct = default);

    Task<PurchaseDto> RegisterPurchaseAsync(PurchaseRequest request, CancellationToken ct = default);

    /// <summary>
    /// take defaults to 100 and comes before the token. The date range and search come after it, so
    /// they are set by name.
    /// </summary>
    Task<IReadOnlyList<PurchaseDto>> GetPurchasesAsync(int take = 100, CancellationToken ct = default,
        DateOnly? from = null, DateOnly? to = null, string? search = null);

    Task<AdjustmentDto> RegisterAdjustmentAsync(AdjustmentRequest request, CancellationToken ct = default);

    Task<IReadOnlyList<AdjustmentDto>> GetAdjustmentsAsync(int take = 100, CancellationToken ct = default);

    /// <summary>
    /// Returns at most take entries (500 by default) as a flat list.
    /// </summary>
    Task<IReadOnlyList<KardexEntryDto>> GetKardexAsync(Guid productId, int take = 500, CancellationToken ct = default);

    /// <summary>
    /// Period form of the kardex, with optional warehouse and dates. It returns a KardexDto rather
    /// than a list of entries.
    /// </summary>
    Task<KardexDto> GetKardexPeriodAsync(Guid productId, Guid? warehouseId, DateOnly? from, DateOnly? to, CancellationToken ct = default);
}
