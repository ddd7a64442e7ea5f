/*
 * Declares three immutable records nested in PosService: an offline-issued sale with its lines,
 * and a priced draft that pairs calculation and promotion results with an optional coupon.
 */
using Lanverex.Application.Reporting;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class PosService
{
    internal sealed record OfflineIssue(
        string Number,
        DateTime IssuedUtc,
        Guid SourceId,
        Guid CashSessionId,
        bool AfterClose,
        Guid WarehouseId,
        Guid CashierId,
        string CashierName,
        IReadOnlyList<OfflineLine> Lines);

    /// <summary>
    /// Each line holds only its tax percent, per-unit liquor tax and discount, with no quantity or
    /// price.
    /// </summary>
    internal sealed record OfflineLine(decimal TaxPercent, decimal LiquorTaxPerUnit, decimal Discount);

    /// <summary>
    /// Coupon is nullable, so a draft may carry none.
    /// </summary>
    internal sealed record PricedDraft(
        CalcResult Calc,
        PromoResult Promo,
        Coupon? Coupon);
}
