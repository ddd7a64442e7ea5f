using System;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>Reglas de inventario de negocio.</summary>
public static class InventoryPolicy
{
    public static NegativeStockMode NegativeStock => NegativeStockMode.AllowAndRecord;

    /// <summary>
    /// Regla de negocio para una diferencia grande de conteo: diferencia grande o valor mínimo
    /// de conteo obliga a confirmación.
    /// </summary>
    public static readonly decimal CountReviewValue = 300000m;
    public static readonly decimal CountReviewPercent = 25m;
    public static readonly decimal CountReviewMinValue = 50000m;

    /// <summary>
    /// Example at unit cost 6000: 10 units off is 60000, between both thresholds, so 100 expected
    /// gives 10% (no review) and 30 expected gives 33% (review).
    /// </summary>
    public static bool IsLargeCountDifference(decimal expected, decimal difference, decimal unitCost)
    {
        if (difference == 0) return false;
        var diffValue = Math.Abs(difference) * Math.Max(0m, unitCost);
        if (diffValue >= CountReviewValue) return true;
        if (diffValue < CountReviewMinValue) return false;
        // Expected at or below zero skips the division and always requires review in this range.
        return expected <= 0 || Math.Abs(difference) * 100m / expected >= CountReviewPercent;
    }
}
