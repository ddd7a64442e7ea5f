/*
 * Lists and saves promotion price rules and coupons. The rule methods share PriceRuleDto and
 * SavePriceRuleRequest with the restaurant client's price-rule calls.
 */
namespace Lanverex.Contracts;

/// <summary>Promociones: reglas de precio y cupones.</summary>
public interface IPromotionsClient
{
    Task<IReadOnlyList<PriceRuleDto>> GetPromotionRulesAsync(CancellationToken ct = default);
    Task<PriceRuleDto> SavePromotionRuleAsync(Guid? id, SavePriceRuleRequest request, CancellationToken ct = default);

    Task<IReadOnlyList<CouponDto>> GetCouponsAsync(CancellationToken ct = default);
    Task<CouponDto> SaveCouponAsync(Guid? id, SaveCouponRequest request, CancellationToken ct = default);
}
