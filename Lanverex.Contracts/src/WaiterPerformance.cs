/*
 * Immutable records that carry per-waiter sales, service-time, void and courtesy figures for a
 * date range, with period totals and per-product quantity rows.
 */
namespace Lanverex.Contracts;

/// <summary>
/// WaiterId is nullable and the three minute averages are nullable doubles, so a row can lack a
/// waiter identifier or timing data.
/// </summary>
public sealed record WaiterPerformanceRow(
    Guid? WaiterId,
    string Code,
    string Name,
    decimal Sales,
    int Orders,
    int Payments,
    int Guests,
    decimal AverageTicket,
    decimal AveragePerGuest,
    decimal Tips,
    decimal TipPercent,
    decimal Items,
    double? AverageOrderMinutes,
    double? AverageFirstSendMinutes,
    double? AverageKitchenMinutes,
    int Voids,
    decimal VoidedValue,
    int Courtesies,
    decimal CourtesyValue,
    int OpenOrders);

public sealed record WaiterProductRow(string Product, decimal Quantity, decimal Total);

/// <summary>
/// Rows are paired with From and To dates and separate totals for sales, orders and tips.
/// </summary>
public sealed record WaiterPerformanceDto(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<WaiterPerformanceRow> Rows,
    decimal TotalSales,
    int TotalOrders,
    decimal TotalTips);
