/*
 * Builds a purchase-time snapshot of one product: tax percent, stock, costs, per-list prices and
 * optional warehouse stock. After the access checks and the product lookup, independent read-only
 * queries feed one DTO.
 */
using Microsoft.Extensions.Logging;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

public sealed partial class InventoryService
{
	public async Task<PurchaseProductInfoDto> GetPurchaseProductInfoAsync(Actor actor, Guid productId, Guid? warehouseId, CancellationToken ct)
	{
		// Only a given warehouse is checked, and before any read.
		if (warehouseId is Guid requested) { await siteAuthorizer.RequireWarehouseAsync(actor, requested, ct); }
		SiteFilter sites = await siteAuthorizer.ForAsync(actor, ct);
		Product found = await dataStore.FirstOrDefaultAsync(dataStore.ReadOnly<Product>()
			.Where(p => p.Id == productId), ct);
		Product product = found ?? throw AppException.NotFound("product.not_found", "Producto no encontrado.");
		// A missing tax rate makes the nullable select yield null, so the percent falls back to 0.
		decimal taxPct = await dataStore.FirstOrDefaultAsync(dataStore.ReadOnly<TaxRate>().Where(t => t.Id == product.TaxRateId)
			.Select(t => (decimal?)t.Percent), ct) ?? 0m;
		var stockLevels = await dataStore.ListAsync(sites.Of(dataStore.ReadOnly<StockLevel>())
			.Where(s => s.ProductId == productId)
			.Select(s => new { s.WarehouseId, s.Quantity }), ct);
		decimal totalStock = stockLevels.Sum(s => s.Quantity);
		// Unit cost of the newest purchase movement; null if the product was never purchased.
		decimal? lastCost = await dataStore.FirstOrDefaultAsync(dataStore.ReadOnly<StockMovement>()
			.Where(m => m.ProductId == productId && m.Type == MovementType.Purchase)
			.OrderByDescending(m => m.OccurredUtc)
			.Select(m => (decimal?)m.UnitCost), ct);
		var priceLists = await dataStore.ListAsync(dataStore.ReadOnly<PriceList>().Where(l => l.IsActive).OrderBy(l => l.Name)
			.Select(l => new { l.Id, l.Name }), ct);
		// ToDictionary throws if one list holds two prices for this product.
		Dictionary<Guid, decimal> listPrices = (await dataStore.ListAsync(dataStore.ReadOnly<ProductPrice>().Where(p => p.ProductId == productId)
			.Select(p => new { p.PriceListId, p.Price }), ct)).ToDictionary(p => p.PriceListId, p => p.Price);
		// The base price leads with a null list id, then each active list follows by name, showing
		// 0 where the product has no price in it.
		List<ProductListPriceDto> prices = [new(null, "PRECIO BASE", product.Price)];
		prices.AddRange(priceLists.Select(l => new ProductListPriceDto(l.Id, l.Name, listPrices.GetValueOrDefault(l.Id))));
		// Warehouse stock is null when none was requested and 0 when that warehouse has no rows.
		return new PurchaseProductInfoDto(product.Id, taxPct, product.TaxRateId, totalStock, product.Cost, lastCost, prices,
			warehouseId is Guid w ? stockLevels.Where(s => s.WarehouseId == w).Sum(s => s.Quantity) : null,
			CatalogService.AdditionalTaxesOf(product));
	}
}
