/*
 * Carries one purchased product line: quantity, unit cost and optional lot, expiry, serials and
 * taxes.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Every member after UnitCost has a default, null or zero.
/// </summary>
public sealed record FullPurchaseLineInput(Guid ProductId, decimal Quantity, decimal UnitCost, string? LotNumber = null, DateOnly? ExpiresOn = null, IReadOnlyList<string>? Serials = null, decimal DiscountPercent = 0m, decimal? TaxPercent = null, IReadOnlyList<PriceUpdateInput>? Prices = null, decimal LiquorTaxPerUnit = 0m, decimal SugaryDrinkTaxPerUnit = 0m, decimal UltraProcessedTaxPercent = 0m, Guid? PresentationId = null);
