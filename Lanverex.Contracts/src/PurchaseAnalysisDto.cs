namespace Lanverex.Contracts;

/// <summary>
/// Compare the current period against the previous one of the same length:
/// the KPIs with their change, the trend, the top suppliers and products,
/// buying with selling side by side, and the payables by age.
/// </summary>
public sealed record PurchaseAnalysisDto(
    DateOnly From, DateOnly To, DateOnly PreviousFrom, DateOnly PreviousTo,
    bool ByMonth,
    IReadOnlyList<CompareKpi> Kpis,
    IReadOnlyList<TrendPoint> Trend,
    IReadOnlyList<RankItem> TopSuppliers,
    IReadOnlyList<RankItem> TopProducts,
    IReadOnlyList<TrendPoint> PurchasesVsSales,
    IReadOnlyList<RankItem> PayablesAging);
