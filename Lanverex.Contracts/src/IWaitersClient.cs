/*
 * Defines the client calls for waiters: saving them, point-of-sale PIN checks, moving orders,
 * assigning tables, settings, and date-range reports on performance, products and tips.
 */
namespace Lanverex.Contracts;

public interface IWaitersClient
{
    Task<IReadOnlyList<WaiterDto>> GetWaitersAsync(CancellationToken ct = default);
    /// <summary>
    /// The id is passed as given, and a saved WaiterDto comes back.
    /// </summary>
    Task<WaiterDto> SaveWaiterAsync(Guid? id, SaveWaiterRequest request, CancellationToken ct = default);
    Task<PosWaitersDto> GetPosWaitersAsync(CancellationToken ct = default);
    Task<WaiterOptionDto> VerifyWaiterPinAsync(Guid waiterId, VerifyWaiterPinRequest request, CancellationToken ct = default);
    Task<TransferResultDto> TransferOrdersAsync(TransferOrdersRequest request, CancellationToken ct = default);
    Task AssignTablesAsync(AssignTablesRequest request, CancellationToken ct = default);
    Task<WaiterSettingsDto> GetWaiterSettingsAsync(CancellationToken ct = default);
    Task<WaiterSettingsDto> SaveWaiterSettingsAsync(WaiterSettingsDto request, CancellationToken ct = default);
    Task<WaiterPerformanceDto> GetWaiterPerformanceAsync(DateOnly from, DateOnly to, CancellationToken ct = default);
    /// <summary>
    /// waiterId is nullable, so the product list can be requested without naming a waiter.
    /// </summary>
    Task<IReadOnlyList<WaiterProductRow>> GetWaiterProductsAsync(Guid? waiterId, DateOnly from, DateOnly to, CancellationToken ct = default);
    Task<TipSettlementDto> GetTipSettlementAsync(DateOnly from, DateOnly to, CancellationToken ct = default);
    /// <summary>
    /// Returns the same TipSettlementDto shape as GetTipSettlementAsync.
    /// </summary>
    Task<TipSettlementDto> PayTipsAsync(PayTipsRequest request, CancellationToken ct = default);
}
