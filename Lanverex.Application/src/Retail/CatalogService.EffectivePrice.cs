/*
 * Resolves the unit price charged for a product. EffectivePriceAsync returns the first price found
 * in this order: the presentation's price-list row, the presentation's own price, the product's
 * price-list row, a happy-hour price from the branch's active rules, then the product's base
 * price. QuantityTieredPriceAsync separately caps a given price at the cheapest qualifying tier.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Restaurant;

namespace Lanverex.Application.Retail;

public sealed partial class CatalogService
{
    public async Task<decimal> EffectivePriceAsync(
        Product product,
        Guid? priceListId,
        Lanverex.Domain.Catalog.ProductPresentation? presentation = null,
        Guid? branchId = null,
        CancellationToken ct = default)
    {
        // A presentation always returns from this block, so branch rules and happy hour never
        // apply to it.
        if (presentation is not null)
        {
            if (priceListId.HasValue)
            {
                var listPrice = await _dataStore.FirstOrDefaultAsync(_dataStore.Query<PresentationPrice>()
                    .Where(p => p.PriceListId == priceListId.Value && p.PresentationId == presentation.Id), ct);
                if (listPrice is not null) return listPrice.Price;
            }
            return presentation.Price;
        }

        if (priceListId.HasValue)
        {
            var priceRow = await _dataStore.FirstOrDefaultAsync(_dataStore.Query<ProductPrice>()
                .Where(p => p.PriceListId == priceListId.Value && p.ProductId == product.Id), ct);

            if (priceRow is not null)
                return priceRow.Price;
        }

        var rules = await ActivePriceRulesAsync(branchId, ct);
        var happyHour = await HappyHourAsync(product, ct, rules);

        return happyHour?.Price ?? product.Price;
    }

    public async Task<decimal> QuantityTieredPriceAsync(Guid? branchId, Guid productId, decimal quantity, decimal price, CancellationToken ct)
    {
        // Lists with no branch apply everywhere, and a null branchId matches every list.
        var rows = await _dataStore.ListAsync(_dataStore.Query<PriceList>().Where(l => l.IsActive && (l.BranchId == null || branchId == null || l.BranchId == branchId))
            .Join(_dataStore.Query<ProductPrice>().Where(p => p.ProductId == productId), l => l.Id, p => p.PriceListId,
                (l, p) => new { p.Price, Min = p.MinQuantity ?? l.MinQuantity })
            .Where(x => x.Min != null && x.Min <= quantity).Select(x => x.Price), ct);

        // The price is never raised: with price 10 and qualifying rows 9 and 8 it returns 8, and
        // with only a row of 12 it returns 10.
        return rows.Count == 0 ? price : System.Math.Min(price, rows.Min());
    }
}
