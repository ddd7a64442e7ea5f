/*
 * Adds a product line to a dining order after checking that the product can be sold, pricing it
 * with its modifiers and choosing a kitchen station. Product, kitchen and category rows are read
 * through data, prices come through catalog and reference, and the order itself appends the line.
 */
using System.Text.Json;
using System.Linq.Expressions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Currencies;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Restaurant;

/// <summary>
/// Motor de restauración: mesas, órdenes y pases a cocina.
/// </summary>
public sealed partial class RestaurantService
{
    private async Task AddItemAsync(DiningOrder order, AddOrderItemRequest r, CancellationToken ct, Actor actor)
    {
        var product = await data.FirstOrDefaultAsync(data.Query<Product>().Where(p => p.Id == r.ProductId), ct)
            ?? throw AppException.NotFound("product.not_found", "El producto no existe.");
        if (!product.IsActive)
        {
            throw AppException.Conflict("product.inactive", $"{product.Name} está inactivo.");
        }
        // Variant templates cannot be sold directly, so the request must name a concrete variant.
        if (product.Kind == ProductKind.VariantTemplate)
        {
            throw AppException.Conflict("sale.variant_required", $"{product.Name} tiene variantes: elija la presentación.");
        }

        product.ValidateQuantity(r.Quantity);

        var kitchenInfo = await data.FirstOrDefaultAsync(data.Query<ProductKitchenInfo>().Where(k => k.ProductId == product.Id), ct);
        // A product with no kitchen info is treated as available.
        if (kitchenInfo?.SoldOut == true)
        {
            throw AppException.Conflict("product.sold_out", $"{product.Name} está agotado.");
        }

        var (mods, options, extra) = await ResolveModifiersAsync(product, kitchenInfo, r.ModifierOptionIds ?? [], r.HalfOptionIds ?? [], ct);
        var conversion = await reference.PriceConversionAsync(order.PriceListId, ct);
        var basePrice = await catalog.PriceForAsync(product, null, order.PriceListId, ct);
        // Modifier extras are added to the base price before conversion, so both amounts go
        // through the same conversion.
        var unitPrice = conversion.ToLegal(basePrice + extra);

        Guid? stationId = kitchenInfo?.StationId;
        // The product's own station wins. The category's station is used only when the product has
        // none and belongs to a category. Otherwise the line has no station.
        if (stationId is null && product.CategoryId is { } categoryId)
        {
            var kitchenCategory = await data.FirstOrDefaultAsync(data.Query<CategoryKitchenInfo>()
                .Where(c => c.CategoryId == categoryId), ct);
            stationId = kitchenCategory?.StationId;
        }

        // Course defaults to None when there is no kitchen info. The business setting decides
        // whether lines for the same product are grouped.
        order.AddItem(product.Id, product.Name, r.Quantity, unitPrice, mods, options,
            r.Note, kitchenInfo?.Course ?? Domain.Restaurant.Course.None, stationId,
            addedBy: actor.UserId, nowUtc: clock.UtcNow, group: (await reference.BusinessAsync(ct)).GroupSameProducts);
    }
}
