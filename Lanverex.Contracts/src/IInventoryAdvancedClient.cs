/*
 * Declares the asynchronous contract for advanced inventory work. It covers stock per warehouse
 * and a stock matrix, suppliers, purchase orders, purchases, adjustments, transfers between
 * warehouses, physical counts, shortages, restocking policies and suggestions, and lot and serial
 * lookups. Every member returns a Task and takes a CancellationToken that defaults to default.
 * Save methods pair a nullable Guid id with a request object. Several list methods declare
 * optional date range, search and take parameters after the token, so a caller that sets them
 * either passes the token positionally or uses named arguments.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Inventario avanzado: existencias por bodega, proveedores, órdenes de compra, compras,
/// ajustes, traslados, conteos, faltantes, reposición, lotes y seriales.
/// </summary>
public interface IInventoryAdvancedClient
{
    // Existencias.
    Task<IReadOnlyList<StockByWarehouseDto>> GetStockByWarehouseAsync(Guid productId, CancellationToken ct = default);
    /// <summary>
    /// The product key is a plain string rather than a Guid, and registerId may be null.
    /// </summary>
    Task<ProductAvailabilityDto> GetAvailabilityAsync(string codeOrId, Guid? registerId, CancellationToken ct = default);
    /// <summary>
    /// Paged by skip and take. The search text is declared non-nullable, so a caller must always
    /// pass a string, while category and branch filters are optional.
    /// </summary>
    Task<StockMatrixDto> GetStockMatrixAsync(string search, Guid? categoryId, Guid? branchId, bool onlyWithStock, int skip, int take, CancellationToken ct = default);

    // Proveedores.
    Task<IReadOnlyList<SupplierDto>> GetSuppliersAsync(string? search = null, CancellationToken ct = default);
    /// <summary>
    /// Paged form of GetSuppliersAsync that returns a PagedResult instead of a full list. Here
    /// search is non-nullable and has no default.
    /// </summary>
    Task<PagedResult<SupplierDto>> GetSuppliersPageAsync(string search, int skip, int take, CancellationToken ct = default);
    Task<SupplierDto> SaveSupplierAsync(Guid? id, SaveSupplierRequest request, CancellationToken ct = default);

    // Órdenes de compra.
    Task<IReadOnlyList<PurchaseOrderDto>> GetPurchaseOrdersAsync(bool openOnly, CancellationToken ct = default,
        DateOnly? from = null, DateOnly? to = null, string? search = null, int take = 300);
    /// <summary>
    /// Fetches a single order by Guid and returns the same PurchaseOrderDto shape that the list
    /// method returns.
    /// </summary>
    Task<PurchaseOrderDto> GetPurchaseOrderAsync(Guid id, CancellationToken ct = default);
    Task<PurchaseOrderDto> SavePurchaseOrderAsync(Guid? id, SavePurchaseOrderRequest request, CancellationToken ct = default);
    /// <summary>
    /// The new status is given as a PurchaseOrderState value, and the call returns a
    /// PurchaseOrderDto.
    /// </summary>
    Task<PurchaseOrderDto> SetPurchaseOrderStatusAsync(Guid id, PurchaseOrderState status, CancellationToken ct = default);

    // Compras.
    Task<PurchaseDto> RegisterFullPurchaseAsync(FullPurchaseRequest request, CancellationToken ct = default);
    /// <summary>
    /// warehouseId is nullable, so product purchase info can be requested without naming a
    /// warehouse.
    /// </summary>
    Task<PurchaseProductInfoDto> GetPurchaseProductInfoAsync(Guid productId, Guid? warehouseId, CancellationToken ct = default);
    Task<PurchaseDto> GetPurchaseAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Takes no arguments besides the token and returns a NextNumberDto for purchases.
    /// </summary>
    Task<NextNumberDto> PeekPurchaseNumberAsync(CancellationToken ct = default);

    // Ajustes.
    Task<AdjustmentDto> RegisterFullAdjustmentAsync(FullAdjustmentRequest request, CancellationToken ct = default);

    // Traslados.
    Task<IReadOnlyList<TransferDto>> GetTransfersAsync(int take = 100, CancellationToken ct = default,
        DateOnly? from = null, DateOnly? to = null, string? search = null);
    Task<TransferDto> SendTransferAsync(TransferRequest request, CancellationToken ct = default);
    /// <summary>
    /// The request defaults to null, so a transfer can be received by id alone.
    /// </summary>
    Task<TransferDto> ReceiveTransferAsync(Guid id, ReceiveTransferRequest? request = null, CancellationToken ct = default);
    /// <summary>
    /// Sellers are looked up per warehouse and come back in the POS sellers DTO.
    /// </summary>
    Task<PosSellersDto> GetTransferSellersAsync(Guid warehouseId, CancellationToken ct = default);
    Task<TransferDto> GetTransferAsync(Guid id, CancellationToken ct = default);
    Task<TransferDto> RejectTransferAsync(Guid id, RejectTransferRequest request, CancellationToken ct = default);
    /// <summary>
    /// Takes the transfer id plus a full TransferRequest, the same request type that
    /// SendTransferAsync uses.
    /// </summary>
    Task<TransferDto> ResendTransferAsync(Guid id, TransferRequest request, CancellationToken ct = default);
    Task<IReadOnlyList<TransferNoticeDto>> GetTransferNoticesAsync(CancellationToken ct = default);
    /// <summary>
    /// Cancel needs only the id, while reject and return each require their own request object.
    /// </summary>
    Task<TransferDto> CancelTransferAsync(Guid id, CancellationToken ct = default);
    Task<TransferDto> ReturnTransferAsync(Guid id, ReturnTransferRequest request, CancellationToken ct = default);

    // Conteos.
    Task<IReadOnlyList<CountDto>> GetCountsAsync(CancellationToken ct = default,
        DateOnly? from = null, DateOnly? to = null, string? search = null, int take = 200);
    Task<CountDto> GetCountAsync(Guid id, CancellationToken ct = default);
    Task<CountDto> OpenCountAsync(OpenCountRequest request, CancellationToken ct = default);
    /// <summary>
    /// A scan returns one CountLineDto rather than the whole CountDto.
    /// </summary>
    Task<CountLineDto> ScanCountAsync(Guid id, CountScanRequest request, CancellationToken ct = default);
    Task<CountDto> ApplyCountAsync(Guid id, ApplyCountRequest request, CancellationToken ct = default);
    /// <summary>
    /// Cancel takes only the count id, whereas applying a count needs an ApplyCountRequest.
    /// </summary>
    Task<CountDto> CancelCountAsync(Guid id, CancellationToken ct = default);

    // Faltantes.
    Task<IReadOnlyList<ShortageDto>> GetShortagesAsync(bool pendingOnly, CancellationToken ct = default);
    Task<ShortageDto> ResolveShortageAsync(Guid id, ResolveShortageRequest request, CancellationToken ct = default);

    // Reposición y políticas de existencias.
    Task<IReadOnlyList<ReorderSuggestionDto>> GetReorderSuggestionsAsync(Guid? warehouseId, bool onlyBelowMin, CancellationToken ct = default);
    /// <summary>
    /// warehouseId is optional, but search is non-nullable and has no default.
    /// </summary>
    Task<IReadOnlyList<StockPolicyDto>> GetStockPoliciesAsync(Guid? warehouseId, string search, CancellationToken ct = default);
    Task<StockPolicyDto> SaveStockPolicyAsync(Guid? id, SaveStockPolicyRequest request, CancellationToken ct = default);
    /// <summary>
    /// The destination warehouse is required and the source warehouse is optional.
    /// </summary>
    Task<TransferSuggestionsDto> GetTransferSuggestionsAsync(Guid toWarehouseId, Guid? fromWarehouseId, bool onlyBelowMin, CancellationToken ct = default);

    // Lotes y seriales.
    Task<IReadOnlyList<LotDto>> GetLotsAsync(Guid? productId, bool onlyExpiring, CancellationToken ct = default);
    /// <summary>
    /// Searches by serial text with an optional product filter and returns a list, so a single
    /// search string can yield several matches.
    /// </summary>
    Task<IReadOnlyList<SerialDto>> FindSerialsAsync(string serial, Guid? productId, CancellationToken ct = default);
    Task<SerialHistoryDto> GetSerialHistoryAsync(Guid serialId, CancellationToken ct = default);
    /// <summary>
    /// Lot and serial histories are fetched by Guid, unlike FindSerialsAsync, which searches by
    /// text.
    /// </summary>
    Task<LotHistoryDto> GetLotHistoryAsync(Guid lotId, CancellationToken ct = default);
}
