namespace Lanverex.Contracts;

/// Parked-sale line image. `Available` is a snapshot of on-hand stock
/// (display-only; conversion re-validates against live inventory).
public sealed record DraftLineDto(
    Guid Id,
    Guid ProductId,
    string Code,
    string Name,
    string Unit,
    SellBy SellBy,
    decimal Quantity,
    decimal UnitPrice,
    decimal ListPrice,
    DiscountType DiscountType,
    decimal DiscountValue,
    decimal Gross,
    decimal Discount,
    decimal Total,
    string TaxCode,
    decimal TaxPercent,
    decimal Factor = 1m,
    bool RequiresSerials = false,
    IReadOnlyList<string>? Serials = null,
    string? Note = null,
    bool IsCourtesy = false,
    bool HasImage = false,
    string? ImageVersion = null,
    decimal LiquorTax = 0m,
    string? Promotion = null,
    decimal PromotionDiscount = 0m,
    decimal CouponDiscount = 0m,
    bool AsksPrice = false,
    decimal? Available = null
);
