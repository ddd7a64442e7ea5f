namespace Lanverex.Contracts;

/// <summary>Enriched customer credit history.</summary>
public sealed record CustomerHistoryDto(
    Guid CustomerId,
    string Name,
    int Purchases,
    decimal TotalBought,
    decimal AverageTicket,
    DateTime? LastPurchaseUtc,
    decimal Receivable,
    int Points,
    decimal PointsValue,
    IReadOnlyList<CustomerSaleRow> Sales,
    IReadOnlyList<LoyaltyRow> Loyalty);
