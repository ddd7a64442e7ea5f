namespace Lanverex.Contracts;

// ──────────────────────────────────────────────────────────────────────
// Kitchen-time — how long dishes take, start to finish. Times are in
// MINUTES, over a date range.
// ──────────────────────────────────────────────────────────────────────

/// <summary>One breakdown row — by product, by station, or the overall
/// total: volume, the wait/prep/total averages, p90, and past-target count.</summary>
public sealed record KitchenTimeRow(
    string Label,
    int    Dishes,
    double AvgWait,
    double AvgPrep,
    double AvgTotal,
    double P90Total,
    int    Late);

/// <summary>
/// Kitchen-time report for the From–To range, broken down by product and by station, plus one
/// overall Total row; LateMinutes is the target behind each row's Late count.
/// </summary>
public sealed record KitchenTimesDto(
    DateOnly From,
    DateOnly To,
    int    LateMinutes,
    IReadOnlyList<KitchenTimeRow> ByProduct,
    IReadOnlyList<KitchenTimeRow> ByStation,
    KitchenTimeRow Total);
