using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Customers;

namespace Lanverex.Application.Retail;

/// <summary>Productos, precios por lista y sus consultas.</summary>
public sealed partial class CatalogService
{
    /// <summary>Genera el producto con sus variantes (atributos x valores).</summary>
    public async Task<VariantMatrixDto> SetVariantMatrixAsync(Actor actor, Guid productId, VariantMatrixRequest request,
        CancellationToken ct = default)
    {
        RequireProductEdit(actor);
        var template = await RequireAsync(productId, ct);
        var category = await RequireAsync(template.CategoryId, ct);
        // Values are trimmed and blank entries dropped before any check.
        var axis1 = request.Values1.Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
        var axis2 = request.Values2.Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
        var hasAttr2 = !string.IsNullOrWhiteSpace(request.Attribute2Name);
        // The size rule compares the trimmed name case-insensitively and runs before the
        // empty-matrix check.
        if (request.Attribute1Name.Trim().ToUpperInvariant() == "TALLE" && axis1.Count == 1)
        {
            throw AppException.Validation("variants.single_axis",
                "Un único valor de talle se vendería como talle 1. Para productos lisos use Talle y Color, o cargue un producto de stock final.");
        }
        // Sin valores o sin nombre de atributo no hay combinaciones que generar.
        if (axis1.Count == 0 || request.Attribute1Name.Trim().Length == 0)
        {
            throw AppException.Conflict("variant.no_matrix", "Debe indicar el atributo y al menos un valor.");
        }

        // Un atributo sin valores para el segundo eje no genera nada, y la matriz
        // termina vacía en silencio. Se rechaza en vez de guardar una plantilla que
        // no produce ninguna combinación.
        if (hasAttr2 && axis2.Count == 0)
        {
            throw AppException.Conflict("variant.no_matrix",
                $"El atributo \"{request.Attribute2Name!.Trim()}\" no trae valores.");
        }

        // The template takes its new axes before old children are retired. Everything is saved
        // together at the end.
        template.BecomeTemplate(request.Attribute1Name.Trim(), axis1,
            hasAttr2 ? request.Attribute2Name!.Trim() : null, axis2);

        // Reemplaza la matriz: lo anterior se retira antes de generar lo nuevo.
        var obsolete = await store.ListAsync(store.Query<Product>().Where(p => p.ParentId == productId), ct);
        foreach (var old in obsolete)
        {
            old.Delete();
            await unitOfWork.Stock.ZeroAsync(old.Id, actor.BranchId, ct);
        }

        // Las cantidades del armado llegan por combinación, no como un stock
        // inicial genérico. Se aplican una vez que el producto ya existe.
        var quantities = await AppliedQuantitiesAsync(request.InitialQuantities, ct);

        // The cross product runs size-major: sizes S,M with colours Red,Blue give S/Red, S/Blue,
        // M/Red, M/Blue.
        var axes = hasAttr2
            ? axis1.SelectMany(v => axis2.Select(w => (A: v, B: (string?)w)))
            : axis1.Select(v => (A: v, B: (string?)null));
        // Segmentos de código de cada variante generada, para el GTIN propio.
        var segments = new Dictionary<Guid, string?>();
        // El resultado dice qué se saltó, por combinación y por código tomado.
        var skipped = new List<VariantSkipDto>();
        foreach (var pair in axes)
        {
            var label = pair.B is null ? pair.A : $"{pair.A} / {pair.B}";
            // Dos productos con el mismo código dejan de leerse en el escáner,
            // por lo que cada combinación lleva uno propio.
            string code;
            if (pair.B is null)
            {
                // A single-axis code is looked up in Codes by the value itself.
                if (request.Codes.TryGetValue(pair.A, out var typed) && !string.IsNullOrWhiteSpace(typed))
                {
                    code = typed.Trim();
                }
                else
                {
                    code = NextCode(category.Prefix, pair.A);
                }
            }
            else
            {
                const string Key = Backlog.MatrixCodes.CellKey;
                var pairKey = Backlog.MatrixCodes.For(pair.A, pair.B, "");
                // For two axes a code typed for the whole cell wins. Next comes a size code and a
                // colour code joined by CellKey.
                if (request.Codes.TryGetValue(pairKey, out var typedCell) && !string.IsNullOrWhiteSpace(typedCell))
                {
                    code = typedCell.Trim();
                }
                else if (request.Codes.TryGetValue(pair.A, out var typedSize) && request.Codes.TryGetValue(pair.B, out var typedColor)
                         && !string.IsNullOrWhiteSpace(typedSize) && !string.IsNullOrWhiteSpace(typedColor))
                {
                    code = typedSize.Trim() + Key + typedColor.Trim();
                }
                else
                {
                    // This is reached when no full pair of typed codes exists. The code is
                    // generated from the category prefix, with a typed cell value kept as its
                    // first segment when present.
                    code = typedCell is { Length: > 0 }
                        ? typedCell.Trim() + Key + NextCode(category.Prefix, pair.B ?? "")
                        : NextCode(category.Prefix, $"{pair.A}{Key}{pair.B}");
                }
            }

            // Un código tomado por otro producto no se pisa: esa variante se salta
            // y queda informada, en vez de tapar en silencio el código ajeno.
            if (await store.AnyAsync(store.Query<Product>().Where(p => p.Code == code && p.DeletedUtc == null), ct))
            {
                skipped.Add(new VariantSkipDto(label, $"El código {code} ya pertenece a otro producto."));
                continue;
            }

            // The template price is already stored, so the variant takes it as it is.
            var variant = Product.Create(code, template.Name, template.CategoryId, template.Unit,
                template.SaleMode, template.TaxRateId, template.Price,
                template.Cost, template.Stock, template.MinStock, template.IsActive, template.IsQuickAccess);
            // Cada hija parte con la misma regla de precio que la plantilla, y el
            // mismo piso de rentabilidad.
            variant.ConfigurePricing(PricingRules.Restore(template.PriceSource, template.PriceFactor,
                template.PriceMargin, template.PriceRounding, template.RoundingTarget,
                template.PriceListId, template.ChildPriceFactor, template.ChildPriceMargin,
                template.ChildPriceRounding, template.ChildRoundingTarget, template.ChildPriceSource,
                template.MinPrice));
            variant.BecomeVariant(template.Id, pair.A, pair.B);

            // El sufijo de la combinación va aparte del código principal.
            var suffixCode = NextCode(category.Prefix, $"{pair.A}|{pair.B}");
            variant.ReplaceBarcodes(new[]
            {
                new ProductBarcode(code, true),
                new ProductBarcode(suffixCode, false)
            });
            if (template.ActivityMode == ManufacturingActivityMode.Active)
            {
                variant.ConfigureManufacture(ManufacturingActivityMode.Active,
                    template.ManufacturingBatchQuantity, template.ManufacturingRecipeSelection,
                    template.RecipeExplosionPolicy, template.ManufacturingExtraCost,
                    template.ConsumesMaterials, template.MaterialsConsumptionSource);
            }

            segments[variant.Id] = pair.B is null ? pair.A : $"{pair.A}{Backlog.MatrixCodes.CellKey}{pair.B}";
            await unitOfWork.Products.AddAsync(variant, ct);

            // Quantities are keyed by (first value, second value or ""). Only positive quantities
            // touch stock, and the product's own stock figure is synced afterwards.
            if (quantities.TryGetValue((pair.A, pair.B ?? ""), out var quantity) && quantity > 0)
            {
                var stock = await unitOfWork.Stock.LockAsync(variant.Id, actor.BranchId, ct);
                stock.Adjust(quantity, actor.UserId);
                variant.SyncStock(stock.Quantity);
            }
        }

        // El GTIN del artículo, fijado y con su dígito generado.
        var products = await store.ListAsync(store.Query<Product>().Where(p => p.ParentId == productId), ct);
        Backlog.MatrixGtins.Fix(template, products, segments, () => clock.Next("gtin"));

        await unitOfWork.SaveChangesAsync(ct);
        var view = await GetVariantsAsync(productId, ct);
        // Skipped is set only when something was actually skipped.
        return skipped.Count == 0 ? view : view with { Skipped = skipped };
    }

    /// <summary>
    /// Consulta de un código — escanea código de barras, teclea en el buscador o
    /// pide el detalle de un producto. La lista que aplica sale de la terminal.
    /// </summary>
    public async Task<ProductAvailabilityDto> GetAvailabilityAsync(Actor actor, string codeOrId, Guid? registerId, CancellationToken ct = default)
    {
        actor.Require("catalog.view");
        var query = codeOrId.Trim();
        Product? product = null;
        if (!string.IsNullOrEmpty(query))
        {
            // Lookup order is exact barcode or code, then uppercased code, then PLU. A blank query
            // goes straight to not found.
            product = await store.FirstOrDefaultAsync(store.Query<Product>().Where(p => p.Barcode == query || p.Code == query), ct)
                      ?? await store.FirstOrDefaultAsync(store.Query<Product>().Where(p => p.Code == query.ToUpper()), ct)
                      ?? await store.FirstOrDefaultAsync(store.Query<Product>().Where(p => p.Plu == query), ct);
        }
        if (product is null)
        {
            throw new DomainException("product.not_found", "Producto inexistente.");
        }

        var policy = new SalePolicy(
            ExpressMode: actor.Has("sales.express"),
            InventoryPolicy: new InventoryPolicy(ConfigurationValue<bool>(paths.Inventory, "AllowNegative", false)),
            MinMargin: ConfigurationValue<decimal?>(paths.Inventory, "MinMargin", null),
            GlobalDiscountLimit: ConfigurationValue(paths.Pricing, "MaxGlobalDiscountPercent", 100m));
        return Features.ProductMapper.ToAvailability(product, await CurrentPriceListAsync(registerId, ct), referenceData.PriceConversionAsync, cost => policy.ComputeMargin(product.Price, cost));
    }

    /// <summary>La lista de precios que manda: la del cliente, la de la terminal o la de la empresa.</summary>
    public async Task<Guid?> EffectivePriceListAsync(Guid? customerId, Guid? registerId, CancellationToken ct)
    {
        // Priority is customer list, then register list, then the business default. A customer
        // without a list falls through to the register.
        if (customerId is not null)
        {
            var customer = await store.FirstOrDefaultAsync<Customer>(
                store.Query<Customer>().Where(c => c.Id == customerId), ct);
            if (customer?.PriceListId is not null)
            {
                return customer.PriceListId;
            }
        }

        if (registerId is not null)
        {
            var register = await referenceData.RegisterAsync(registerId.Value, ct);
            if (register.PriceListId is not null)
            {
                return register.PriceListId;
            }
        }

        return (await referenceData.BusinessAsync(ct)).DefaultPriceListId;
    }

    // The list prices of CatalogService.cs, on per-list items, margins and borrowed prices
    // (PriceListItem, ListMarginService, PriceList.ProductPriceId/ResolveUnit), found nowhere;
    // built: PriceGridAsync in .PriceGrid, on Domain's ProductPrice/PresentationPrice, the shape ListPriceDto carries.
    /// <summary>
    /// Un precio por lista: primero el de la empresa y después el de cada lista
    /// que aplica en la sucursal.
    /// </summary>
    public async Task<IReadOnlyList<(Guid? ListId, string Name, decimal Price, bool IsDefault, decimal? MinPrice)>>
        ListPricesAsync(Product product, ProductPresentation? presentation, Guid? branchId, Guid? current, CancellationToken ct)
    {
        // The null entry stands for the business default. It is always the first row and the only
        // one with IsDefault set.
        var lists = new List<PriceList?> { null };
        lists.AddRange(await UsableListsAsync(branchId, ct));

        // Un solo viaje por cada tabla, no uno por lista.
        var presentationId = presentation?.Id;
        // At most one item per list may exist for this product. A duplicate PriceListId makes
        // ToDictionary throw, and so does an item without a list.
        var custom = (await store.ListAsync(store.Query<PriceListItem>()
            .Where(i => i.ProductId == product.Id && i.VariantProductId == null), ct))
            .ToDictionary(i => i.PriceListId!.Value);
        // When there is no presentation this query matches the same items as the one above, but
        // its result is only read when a presentation exists.
        var variant = (await store.ListAsync(store.Query<PriceListItem>()
            .Where(i => i.ProductId == product.Id && i.VariantProductId == presentationId), ct))
            .ToDictionary(i => i.PriceListId!.Value);
        // Products that other lists borrow their price from are loaded in one query, ahead of the
        // loop.
        var priceProductIds = lists.Where(l => l?.ProductPriceId is not null)
            .Select(l => l!.ProductPriceId!.Value).ToList();
        var products = (await store.ListAsync(store.Query<Product>()
            .Where(p => priceProductIds.Contains(p.Id)), ct))
            .ToDictionary(p => p.Id);
        var margins = await ListMarginService.LoadAsync(unitOfWork, ct);

        var result = new List<(Guid?, string, decimal, bool, decimal?)>();
        foreach (var list in lists)
        {
            var name = list?.Name
                       ?? (await referenceData.BusinessAsync(ct)).DefaultPriceListName;

            // Rows without a presentation go through SalePriceAsync, so they are in legal currency
            // and carry no floor.
            if (presentation is null)
            {
                // El servicio central — igual que la caja, ni precio negativo.
                var value = Math.Max(
                    await SalePriceAsync(product, null, list?.Id, ct),
                    0);
                result.Add((list?.Id, name, value, list is null, null));
                continue;
            }

            PriceListItem? item = null;
            PriceListItem? variantItem = null;
            var hasCustom = list is not null && custom.TryGetValue(list.Id, out item);
            var hasVariant = list is not null && variant.TryGetValue(list.Id, out variantItem);
            // El piso es por presentación. Con precio propio se respeta lo que
            // se escribió; si no, se calcula con el margen de la lista.
            decimal? price = hasVariant ? variantItem!.Price : hasCustom ? item!.Price : null;
            decimal? floor = hasVariant ? variantItem!.MinPrice : hasCustom ? item!.MinPrice : null;
            // Price and floor are computed from the list's margin only when no item gave a price.
            // An item's floor is then replaced by the computed one.
            if (list is not null && price is null)
            {
                // El descuento es por unidad del artículo — los packs se
                // calculan sobre esa base y luego se pasan a la escala de la
                // presentación.
                var factor = presentation.Factor;
                var priceProduct = list.ProductPriceId is { } priceProductId && products.TryGetValue(priceProductId, out var other) ? other : product;
                // Example: a pack of 6 priced 600 gives a unit base of 100. If the list resolves
                // that to 110, the pack price becomes 660, rounded to whole units.
                var computed = list.ResolveUnit(await ListMarginService.OfAsync(list.Id, margins, ct), priceProduct.Price / factor, priceProduct.Cost / factor);
                if (computed is not null)
                {
                    price = Math.Round(computed.Value * factor, 0, MidpointRounding.AwayFromZero);
                }
                var chosenProduct = list.ProductPriceId is { } chosenProductId && products.TryGetValue(chosenProductId, out var otherProduct) ? otherProduct : product;
                floor = list.ResolveUnit(await ListMarginService.OfAsync(list.Id, margins, ct), chosenProduct.MinPrice / factor, chosenProduct.Cost / factor);
                if (floor is not null)
                {
                    floor = Math.Round(floor.Value * factor, 0, MidpointRounding.AwayFromZero);
                }
            }

            // With no list price, and always for the business row, the presentation costs the
            // product price times its factor. Negative results are shown as 0.
            var fallbackPrice = price ?? product.Price * presentation.Factor;
            result.Add((list?.Id, name, Math.Max(fallbackPrice, 0),
                list is null, floor));
        }

        return result;
    }

    // Its price chain (ListResolutionPolicy, PriceListService.ChainAsync), found nowhere; built:
    // PriceForAsync hands on to EffectivePriceAsync in .EffectivePrice (presentation, list row, happy hour).
    public async Task<decimal> PriceForAsync(Product product, ProductPresentation? presentation, Guid? priceListId, CancellationToken ct, Guid? branchId = null)
    {
        var margins = await ListMarginService.LoadAsync(unitOfWork, ct);
        var business = await referenceData.BusinessAsync(ct);
        var policy = new ListResolutionPolicy(product.PriceMode(policy: business.PricePolicy));
        // Se resuelve primero la cadena completa. El precio fijo del producto
        // solo manda cuando la cadena no trae uno propio: las redondas de las
        // pizzerías nacen con precio 0 y su precio vive en las presentaciones,
        // así que probar el producto antes volvía inalcanzables las listas hijas.
        var resolved = await PriceListService.ChainAsync(
            store, policy, business, product, presentation, margins, priceListId, branchId, ct);

        return resolved!.Value;
    }

    // Its quantity discounts (QuantityDiscount, found nowhere); built: QuantityTieredPriceAsync in .EffectivePrice,
    // on the list rows' minimum quantities.
    public async Task<decimal> QuantityPriceAsync(Guid productId, decimal quantity, decimal price, CancellationToken ct, Guid? branchId = null)
    {
        // A zero or negative quantity gets no quantity discount.
        if (quantity <= 0)
        {
            return price;
        }

        var best = price;
        // Rules with no ProductId apply to every product. Branch filtering happens in memory after
        // the query.
        var today = (await store.ListAsync(store.Query<QuantityDiscount>()
            .Where(q => (q.ProductId == null || q.ProductId == productId)
                        && q.IsActive
                        && q.MinQuantity <= quantity), ct)).Where(q => q.AppliesInBranch(branchId));
        foreach (var rule in today)
        {
            // A ByQuantity rule subtracts a fixed amount. Otherwise the amount is a percentage
            // rounded to whole units: 1990 at 15% gives 1691.5, which becomes 1692.
            var candidate = rule.ByQuantity
                ? price - rule.Amount
                : Math.Round(price * (100 - rule.Amount) / 100, 0, MidpointRounding.AwayFromZero);
            // Rules never stack. The lowest non-negative candidate wins, and a rule that would
            // push the price below zero is ignored.
            if (candidate < best && candidate >= 0)
            {
                best = candidate;
            }
        }

        return best;
    }
}
