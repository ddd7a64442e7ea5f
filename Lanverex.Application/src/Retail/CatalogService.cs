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
    public const string ImagesFolder = "productimages";

    private IDataStore store;
    private IUnitOfWork unitOfWork;
    private IAuditLog auditLog;
    private IClock clock;
    private IProductSpreadsheet productSpreadsheet;
    private InventoryService inventory;
    private ReferenceData referenceData;
    private IFileVault fileVault;
    private ICustomerSpreadsheet customerSpreadsheet;
    private ILabelScaleGateway labelScales;
    private ITransactionRunner transactions;
    private SiteScope siteScope;

    // The fragments of this class name the services above each their own way: one field each.
    private IDataStore Db => store;
    private IDataStore _dataStore => store; private IDataStore data => store; private IDataStore db => store;
    private IUnitOfWork uow => unitOfWork; private IUnitOfWork _unitOfWork => unitOfWork;
    private IUnitOfWork UnitOfWork => unitOfWork; private IAuditLog Audit => auditLog;
    private IClock Clock => clock;
    private ReferenceData Biz => referenceData;
    private SiteScope _access => siteScope; private SiteScope warehouses => siteScope;

    private const int MaxAutoPlu = 999;

    /// <summary>
    /// La balanza trae el valor incrustado en el código de barras: prefijo
    /// (2 dígitos), código interno del producto (PLU) y valor (10 dígitos entre
    /// los dos, según la empresa) y el dígito de control de EAN-13.
    ///
    /// Qué significa "valor" viene de la empresa, porque varía por balanza:
    /// peso en kilos con tres decimales (lo habitual) o precio a pagar. Si el
    /// valor es precio, la cantidad se deduce del precio unitario.
    /// </summary>
    public async Task<CodeMatch?> ResolveCodeAsync(string code, CancellationToken ct)
    {
        var c = code.Trim();
        if (c.Length == 0)
        {
            return null;
        }
        // Primero el código de una presentación, que apunta a su producto;
        // después los códigos del producto y su código interno.
        var presentation = await store.FirstOrDefaultAsync<ProductPresentation>(
            store.Query<ProductPresentation>().Where(p => p.Barcode == c), ct);
        // If the presentation's product is deleted, the search continues with product codes
        // instead of returning nothing.
        if (presentation is not null)
        {
            var product = await store.FirstOrDefaultAsync<Product>(
                store.Query<Product>().Where(p => p.Id == presentation.ProductId && p.DeletedUtc == null), ct);
            if (product is not null)
            {
                return new CodeMatch(product, presentation);
            }
        }

        var byCode = await store.FirstOrDefaultAsync<Product>(
            store.Query<Product>().Where(p => p.Barcodes.Any(b => b.Code == c)), ct);
        // Internal codes are matched uppercased, so typed lowercase codes still resolve.
        byCode ??= await store.FirstOrDefaultAsync<Product>(
            store.Query<Product>().Where(p => p.Code == c.ToUpper() && p.DeletedUtc == null), ct);
        var product2 = byCode;
        if (product2 is not null)
        {
            return new CodeMatch(product2, null);
        }

        var business = await referenceData.BusinessAsync(ct);
        // Scale parsing runs only after the direct lookups fail, so a product whose own barcode
        // falls in the scale prefix range is still found by that barcode.
        if (TryParseScaleCode(c, business, out var plu, out var value))
        {
            // Plu is stored as text and compared numerically in memory, so a stored "0042" matches
            // PLU 42 from the label. This loads every active product that has a Plu.
            var scaled = (await store.ListAsync(store.Query<Product>()
                .Where(p => p.Plu != null && p.IsActive), ct))
                .FirstOrDefault(p => long.TryParse(p.Plu, out var n) && n == plu);
            if (scaled is not null)
            {
                if (business.ScaleValueIsPrice)
                {
                    // Sin precio unitario no hay forma de calcular qué fracción
                    // de cantidad representa el valor.
                    var factor = scaled.Price == 0 ? 1 : decimal.Round(value / scaled.Price, 3,
                        MidpointRounding.AwayFromZero);
                    return new CodeMatch(scaled, null, factor, value);
                }

                // The value is an integer count of grams, so dividing by 1000 gives kilos with at
                // most three decimals. For example, 1250 gives 1.250.
                return new CodeMatch(scaled, null, decimal.Round(value / 1000m, 3));
            }
        }

        // The last resort matches the raw text exactly against Plu, with no numeric parsing.
        var byPlu = await store.FirstOrDefaultAsync<Product>(
            store.Query<Product>().Where(p => p.Plu == c), ct);
        return byPlu is null ? null : new CodeMatch(byPlu, null);
    }

    /// <summary>
    /// Interpreta el código de barras si su prefijo está en el rango de la balanza.
    /// Separado de la consulta a la base de datos a propósito: se prueba sin
    /// levantar nada.
    /// </summary>
    public static bool TryParseScaleCode(string code, BusinessProfile business, out long plu, out decimal value)
    {
        plu = 0;
        value = 0;
        if (code.Length != 13 || !code.All(char.IsAsciiDigit))
        {
            return false;
        }

        var prefix = int.Parse(code[..2]);
        if (prefix < business.ScalePrefixFrom || prefix > business.ScalePrefixTo)
        {
            return false;
        }

        if (Ean13CheckDigit(code[..12]) != code[12] - '0')
        {
            return false;
        }

        var pluDigits = business.ScalePluDigits;
        // The 10 digits after the prefix are split between PLU and value. With 5 PLU digits, "21
        // 00042 01250 c" gives PLU 42 and value 1250. Substring throws if ScalePluDigits is
        // outside 0..10.
        plu = long.Parse(code.Substring(2, pluDigits));
        value = decimal.Parse(code.Substring(2 + pluDigits, 10 - pluDigits));
        // A zero value is rejected, so an all-zero weight never resolves to a product.
        return value > 0;
    }

    /// <summary>El dígito de control EAN-13 de los primeros doce dígitos.</summary>
    public static int Ean13CheckDigit(string first12)
    {
        var sum = 0;
        for (var i = 0; i < 12; i++)
        {
            // Weights alternate 1,3,1,3… starting from the leftmost digit.
            sum += (first12[i] - '0') * (i % 2 == 0 ? 1 : 3);
        }

        // The outer % 10 maps a sum that is already a multiple of ten to 0. A sum of 87 gives 3,
        // and a sum of 90 gives 0.
        return (10 - sum % 10) % 10;
    }

    /// <summary>Las listas que se ofrecen para elegir: las activas y las que aplican allí.</summary>
    public async Task<IReadOnlyList<PriceList>> UsableListsAsync(Guid? branchId, CancellationToken ct) =>
        (await store.ListAsync(store.Query<PriceList>()
            .Where(l => l.IsActive)
            .OrderBy(l => l.Name), ct))
        .Where(l => l.AppliesIn(branchId)).ToList();

    /// <summary>La sucursal de una terminal, o la predeterminada si no hay terminal.</summary>
    public async Task<Guid> BranchOfRegisterAsync(Guid? registerId, CancellationToken ct) =>
        registerId is not null && registerId != Guid.Empty
            ? (await referenceData.RegisterAsync(registerId.Value, ct)).BranchId
            : (await referenceData.DefaultBranchAsync(ct)).Id;

    public Task<decimal> PriceForAsync(Product product, ProductPresentation? presentation, Guid? priceListId, CancellationToken ct, Guid? branchId = null) =>
        EffectivePriceAsync(product, priceListId, presentation, branchId, ct);

    public async Task<decimal> SalePriceAsync(Product product, ProductPresentation? presentation, Guid? priceListId, CancellationToken ct, Guid? branchId = null)
    {
        var conversion = await referenceData.PriceConversionAsync(priceListId, ct);
        return conversion.ToLegal(
            await PriceForAsync(product, presentation, priceListId, ct, branchId));
    }

    public async Task<decimal> SaleQuantityPriceAsync(Product product, decimal quantity, Guid? priceListId, CancellationToken ct, Guid? branchId = null)
    {
        // Quantity discounts apply to the price in the list's own currency, and conversion to
        // legal currency comes last.
        var priceInMoneda = await PriceForAsync(product, null, priceListId, ct, branchId);
        var best = await QuantityTieredPriceAsync(branchId, product.Id, quantity, priceInMoneda, ct);
        var conversion = await referenceData.PriceConversionAsync(priceListId, ct);
        return conversion.ToLegal(best);
    }

    /// <summary>
    /// La regla de happy hour vigente para un producto, con el nombre y
    /// el precio ya calculados.
    ///
    /// La hora es la local del negocio — decidir el descuento con la hora del
    /// servidor dependía de cómo estuviera configurado este.
    /// </summary>
    public async Task<(decimal Price, string Name)?> HappyHourAsync(Product product, CancellationToken ct,
        IReadOnlyList<PriceRule>? rules = null, DateTime? localNow = null)
    {
        // Passing rules in avoids one query per product when many are priced together. Passing
        // localNow fixes the moment used.
        rules ??= await ActivePriceRulesAsync(ct);
        if (rules.Count == 0)
        {
            return null;
        }

        var now = localNow ?? clock.ToLocal(clock.UtcNow, (await referenceData.BusinessAsync(ct)).TimeZoneId);

        // Quantity rules are left to QuantityTieredPriceAsync. Among matching rules the cheapest result
        // wins.
        var best = rules
            .Where(r => !r.IsQuantityRule && r.IsActiveAt(now)
                        && r.AppliesTo(product.Id, product.CategoryId, product.BrandId))
            .Select(r => (Price: r.Apply(product.Price), r.Name))
            .OrderBy(x => x.Price)
            .FirstOrDefault();

        // When no rule matches, FirstOrDefault yields a tuple with a null Name. A rule is returned
        // only if it lowers the price strictly.
        return best.Name is not null && best.Price < product.Price ? best : null;
    }

    public async Task<IReadOnlyList<PriceRule>> ActivePriceRulesAsync(CancellationToken ct) =>
        await store.ListAsync(store.Query<PriceRule>().Where(r => r.IsActive), ct);

    /// <summary>
    /// Las reglas que aplican en una sucursal. Una caja de Santiago no debe
    /// cobrar la promoción de la del aeropuerto, ni al revés.
    /// </summary>
    public async Task<IReadOnlyList<PriceRule>> ActivePriceRulesAsync(Guid? branchId, CancellationToken ct) =>
        (await ActivePriceRulesAsync(ct)).Where(r => r.AppliesInBranch(branchId)).ToList();

    private static void RequireProductEdit(Actor actor)
    {
        // Either permission is enough. catalog.manage is demanded only when products.create is
        // missing.
        if (!actor.Has("products.create"))
        {
            actor.Require("catalog.manage");
        }
    }

    /// <summary>Fija la receta de un producto (solo kit o compuesto).</summary>
    public async Task<ProductDto> SetKitAsync(Actor actor, Guid productId, KitRequest request, CancellationToken ct = default)
    {
        RequireProductEdit(actor);
        var product = await RequireAsync(productId, ct);
        // A direct self-reference is rejected before any store query.
        if (request.Components.Any(c => c.ProductId == productId))
        {
            throw AppException.Conflict("kit.cycle", "Un producto no puede ser su propio componente.");
        }

        var components = request.Components.Select(c => (c.ProductId, c.Quantity));

        // Tope de profundidad: sin acotar, un ciclo o una cadena larga hacían
        // crecer la resolución en cada consulta o cobro.
        var tree = await RecipeTreeAsync(request.Components.Select(c => c.ProductId), ct);
        // The product must not appear anywhere in the closure of its new components, or the recipe
        // would contain itself.
        if (tree.ContainsKey(productId))
        {
            throw AppException.Validation("bom.cycle", "La receta crea un ciclo: un componente no puede contenerse a sí mismo.");
        }
        // The check counts distinct products in the closure plus the product itself, so a recipe
        // tree may hold at most six different products however they are nested.
        if (tree.Keys.Append(productId).ToHashSet().Count > 6)
        {
            throw AppException.Validation("bom.too_deep", "La receta supera el cierre máximo de cinco niveles.");
        }

        // Nothing is changed on the product until every check has passed.
        product.MakeKit(components, request.Yield);
        product.SetProducedInBatches(request.ProducedInBatches);
        await unitOfWork.SaveChangesAsync(ct);
        return await GetProductAsync(productId, ct);
    }

    /// <summary>El cierre de la receta de un producto, por niveles.</summary>
    internal async Task<Dictionary<Guid, Product>> RecipeTreeAsync(IEnumerable<Guid> roots, CancellationToken ct)
    {
        var found = new Dictionary<Guid, Product>();
        var pending = roots.Distinct().ToList();
        // Levels run from 0 to 6, and ids already found are filtered out of each batch. A cycle in
        // stored recipes therefore stops instead of looping.
        for (var level = 0; level <= 6 && pending.Count > 0; level++)
        {
            var batch = pending.Where(id => !found.ContainsKey(id)).ToList();
            if (batch.Count == 0)
            {
                break;
            }

            foreach (var product in await store.ListAsync(store.Query<Product>().Where(p => batch.Contains(p.Id)), ct))
            {
                found[product.Id] = product;
            }

            // Only ids that were actually loaded are expanded. An unknown component id ends its
            // branch without error.
            pending = batch.Where(found.ContainsKey)
                .SelectMany(id => found[id].Components.Select(c => c.ComponentId))
                .ToList();
        }

        return found;
    }

    /// <summary>Quita la receta de un producto, dejándolo "estándar".</summary>
    public async Task<ProductDto> RemoveKitAsync(Actor actor, Guid productId, CancellationToken ct = default)
    {
        RequireProductEdit(actor);
        var product = await RequireAsync(productId, ct);
        product.MakeStandard();
        await unitOfWork.SaveChangesAsync(ct);
        return await GetProductAsync(productId, ct);
    }

    /// <summary>Las combinaciones activas de una plantilla, con su stock.</summary>
    public async Task<VariantMatrixDto> GetVariantsAsync(Guid templateId, CancellationToken ct = default)
    {
        var template = await RequireAsync(templateId, ct);
        // Only templates have a matrix. Calling this on a variant or standard product throws.
        if (template.Kind != ProductKind.VariantTemplate)
        {
            throw AppException.Conflict("variant.not_template", $"{template.Name} no tiene matriz de variantes.");
        }

        var variants = await store.ListAsync(store.Query<Product>()
            .Where(p => p.ParentId == templateId && p.DeletedUtc == null), ct);
        var ids = variants.Select(v => v.Id).ToList();
        var levels = await store.ListAsync(store.Query<Domain.Inventory.StockLevel>().Where(s => ids.Contains(s.ProductId)), ct);
        // Stock is summed over every stock level of the variant, across branches. A variant with
        // no levels shows 0.
        var stock = levels.GroupBy(s => s.ProductId).ToDictionary(g => g.Key, g => g.Sum(s => s.Quantity));

        var cells = variants.Select(v => new VariantCellDto(
            v.Id, v.Code, v.Attribute1Value ?? "", v.Attribute2Value, v.Price, stock.GetValueOrDefault(v.Id),
            v.Barcodes.Select(b => b.Code).ToList(), v.IsActive, v.Cost)).ToList();
        return new VariantMatrixDto(template.Id, template.Code, template.Name,
            template.Attribute1Name ?? "", template.Values1, template.Attribute2Name, template.Values2, cells);
    }

    /// <summary>Edita una combinación: precio y si está activa.</summary>
    public async Task<VariantMatrixDto> UpdateVariantAsync(Actor actor, Guid variantId, UpdateVariantRequest r,
        CancellationToken ct = default)
    {
        RequireProductEdit(actor);
        var variant = await RequireAsync(variantId, ct);
        // Only products with a parent template can be edited here.
        var templateId = variant.ParentId ?? throw AppException.Conflict("variant.not_variant", "El producto no es una variante.");

        var barcodes = string.IsNullOrWhiteSpace(r.Barcode) ? new List<string>() : new List<string> { r.Barcode.Trim() };
        // The new barcode must not belong to another product. This variant's own codes are
        // excluded from the check.
        await EnsureBarcodesFreeAsync(barcodes, variantId, ct);

        // A price change is audited only when the value really differs.
        if (variant.Price != r.Price)
        {
            auditLog.Add(new AuditEntry(clock.UtcNow, "catalog.price_changed", actor.UserId, null, actor.Terminal,
                $"{variant.Code} {variant.Name}: {variant.Price:N0} → {r.Price:N0}", null));
        }
        variant.Update(variant.Code, variant.Name, variant.CategoryId, variant.Unit,
            variant.SaleMode, variant.TaxRateId, r.Price, true, r.IsActive, variant.IsQuickAccess);
        // With a typed barcode the list becomes just that code. A null Barcode keeps the current
        // codes, but an empty or blank string clears them all, because the Where filter then drops
        // every existing code.
        variant.SetBarcodes(barcodes.Count > 0 ? barcodes : variant.Barcodes.Select(b => b.Code).Where(_ => r.Barcode is null).ToList());
        await unitOfWork.SaveChangesAsync(ct);
        return await GetVariantsAsync(templateId, ct);
    }
}
