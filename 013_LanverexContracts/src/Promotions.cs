namespace Lanverex.Contracts;

/// <summary>Un cupón de descuento — código, vencimiento, límite de usos y alcance. El tipo
/// (<see cref="Type"/>) es por integración.</summary>
public record CouponDto(System.Guid Id, string Code, string Description, short Type,
    System.DateOnly? ValidFrom, System.DateOnly? ValidTo, decimal DiscountValue,
    int MaxUses, bool IsActive, int TimesRedeemed, int TimesReserved, int SpawnsExpireDays,
    System.Guid ScopeId, decimal MinimumAmount, bool Combinable, System.Guid? LinkedProductId,
    NamingSeries? SpawnSeries, System.Guid? ProductId, decimal BuyQty, decimal GetQty,
    string? Barcode = null);

/// <summary>Peticiones de mantenimiento — <see cref="IPromotionsClient.GetCouponsAsync"/>/<see cref="IPromotionsClient.SaveCouponAsync"/>.
/// <see cref="Type"/> por integración. <see cref="Barcode"/> opcional.</summary>
public record SaveCouponRequest(string? Code, string? Description, short Type, System.DateOnly? ValidFrom,
    System.DateOnly? ValidTo, decimal DiscountValue, int MaxUses, bool IsActive, string? ScopeId,
    decimal MinimumAmount, bool Combinable, Guid? LinkedProductId, Guid? SpawnSeriesId,
    int SpawnsExpireDays, Guid? ProductId = null, decimal BuyQty = 1m, decimal GetQty = 0m,
    string? Barcode = null, bool GenerateBarcode = false);

/// <summary>Promociones: reglas de precio y cupones.</summary>
public interface IPromotionsClient
{
    /// <summary>
    /// Promotion rules reuse PriceRuleDto and SavePriceRuleRequest, the same types as the
    /// restaurant price rules in IRestaurantClient.
    /// </summary>
    Task<IReadOnlyList<PriceRuleDto>> GetPromotionRulesAsync(CancellationToken ct = default);
    Task<PriceRuleDto> SavePromotionRuleAsync(Guid? id, SavePriceRuleRequest request, CancellationToken ct = default);

    /// <summary>
    /// CouponDto carries TimesRedeemed and TimesReserved, which SaveCouponRequest has no field for,
    /// so saving a coupon cannot set those counts.
    /// </summary>
    Task<IReadOnlyList<CouponDto>> GetCouponsAsync(CancellationToken ct = default);
    /// <summary>
    /// The request sends ScopeId as a nullable string and the spawn series as an id, while the
    /// returned CouponDto holds a Guid ScopeId and a NamingSeries. BuyQty defaults to 1 and GetQty
    /// to 0.
    /// </summary>
    Task<CouponDto> SaveCouponAsync(Guid? id, SaveCouponRequest request, CancellationToken ct = default);
}
