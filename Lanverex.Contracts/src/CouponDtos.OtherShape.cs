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
