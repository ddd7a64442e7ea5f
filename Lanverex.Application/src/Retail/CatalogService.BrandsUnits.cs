/*
 * Validates and maintains catalog data for products, brands and units, and supplies helpers for
 * price display, stock totals and spreadsheet import. Product saves call EnsureReferencesAsync and
 * EnsureBarcodesFreeAsync, which only read through store and throw AppException on the first
 * failed rule. Brand and unit saves normalize the key, reject duplicates, then either add a new
 * entity to store or load and update an existing one. Nothing is persisted until
 * unitOfWork.SaveChangesAsync runs. Listings count only products whose DeletedUtc is null.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Currencies;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>
/// Productos, marcas, unidades de medida e impuestos del catálogo, con la
/// conversión monetaria de los precios visibles.
/// </summary>
public sealed partial class CatalogService
{
    /// <summary>Comprueba que existan el impuesto, la familia, la marca y la unidad indicados.</summary>
    async Task EnsureReferencesAsync(SaveProductRequest r, CancellationToken ct)
    {
        // The tax rate is always required; category and brand are checked only when an id is
        // supplied.
        if (!await store.AnyAsync(store.Query<TaxRate>().Where(t => t.Id == r.TaxRateId), ct))
        {
            throw new AppException(AppErrorKind.Validation, "product.tax_invalid", "Seleccione un impuesto válido.");
        }

        if (r.CategoryId is { } cat && !await store.AnyAsync(store.Query<Category>().Where(x => x.Id == cat), ct))
        {
            throw new AppException(AppErrorKind.Validation, "product.category_invalid", "La categoría no existe.");
        }

        if (r.BrandId is { } brand && !await store.AnyAsync(store.Query<Brand>().Where(x => x.Id == brand), ct))
        {
            throw new AppException(AppErrorKind.Validation, "product.brand_invalid", "La marca no existe.");
        }

        // A null or blank unit becomes empty and skips the lookup; otherwise " kg " becomes "KG",
        // matching the trimmed upper-case codes that SaveUnitAsync stores.
        string unit = (r.Unit ?? string.Empty).Trim().ToUpperInvariant();
        if (unit.Length > 0 && !await store.AnyAsync(store.Query<UnitOfMeasure>().Where(u => u.Code == unit), ct))
        {
            throw new AppException(AppErrorKind.Validation, "product.unit_invalid", $"La unidad «{unit}» no existe. Créela en Productos › Unidades de medida.");
        }
    }

    /// <summary>El código de barras identifica al producto: ni otro producto ni una presentación de otro producto pueden tenerlo.</summary>
    async Task EnsureBarcodesFreeAsync(IReadOnlyList<string> barcodes, Guid? productId, CancellationToken ct)
    {
        // Blank entries are dropped, so a list holding only whitespace returns without querying.
        List<string> codes = [.. barcodes.Select(b => b.Trim()).Where(b => b.Length > 0)];
        if (codes.Count == 0)
        {
            return;
        }

        // Codes owned by productId itself are excluded, so an edit that keeps its own barcodes
        // does not conflict with itself; only the first clash found is reported.
        ProductBarcode? byProduct = await store.FirstOrDefaultAsync(
            store.Query<ProductBarcode>().Where(b => codes.Contains(b.Code) && b.ProductId != productId), ct);
        if (byProduct is not null)
        {
            throw AppException.Conflict("product.barcode_taken", $"El código de barras {byProduct.Code} ya pertenece a otro producto.");
        }

        // Presentation barcodes share the same code space, so a code on another product's
        // presentation is also rejected.
        ProductPresentation? byPresentation = await store.FirstOrDefaultAsync(
            store.Query<ProductPresentation>().Where(p => p.Barcode != null && codes.Contains(p.Barcode) && p.ProductId != productId), ct);
        if (byPresentation is not null)
        {
            throw AppException.Conflict("product.barcode_taken", $"El código de barras {byPresentation.Barcode} ya pertenece a una presentación de otro producto.");
        }
    }

    /// <summary>
    /// Copies the three extra-tax flags with their per-unit amounts or percentage, in the order the
    /// DTO constructor takes them.
    /// </summary>
    internal static AdditionalTaxesDto AdditionalTaxesOf(Product p) => new(
        p.HasLiquorTax, p.LiquorTaxPerUnit,
        p.HasSugaryDrinkTax, p.SugaryDrinkTaxPerUnit,
        p.HasUltraProcessedTax, p.UltraProcessedTaxPercent);

    /// <summary>La conversión de precios vigente; sin ella, ninguna conversión con el redondeo del país.</summary>
    async Task<PriceConversion> DisplayConversionAsync(CancellationToken ct)
    {
        // Any AppException from the lookup falls back to a no-op conversion that still applies the
        // country's rounding profile, so price display keeps working when no conversion is set.
        try { return await referenceData.PriceConversionAsync(null, ct); }
        catch (AppException)
        {
            return PriceConversion.None((await referenceData.CountryAsync(ct)).Profile.Rounding);
        }
    }

    /// <summary>
    /// Stock rows are filtered by StockLevels(warehouseId, allowed), then summed per product;
    /// products with no rows are absent from the dictionary rather than mapped to zero.
    /// </summary>
    async Task<Dictionary<Guid, decimal>> StockByProductAsync(List<Guid> ids, CancellationToken ct, Guid? warehouseId = null, IReadOnlyList<Guid>? allowed = null) =>
        (await store.ListAsync(StockLevels(warehouseId, allowed).Where(s => ids.Contains(s.ProductId)), ct))
        .GroupBy(s => s.ProductId)
        .ToDictionary(g => g.Key, g => g.Sum(s => s.Quantity));

    /// <summary>
    /// The tax kind is cast straight to TaxType, so both enums must keep matching numeric values.
    /// </summary>
    static TaxRateDto ToDto(TaxRate t) =>
        new(t.Id, t.Code, t.Name, (TaxType)t.Kind, t.Percent, t.IsActive);

    /// <summary>
    /// Las marcas del catálogo con la cantidad de productos de cada una.
    /// </summary>
    public async Task<IReadOnlyList<ProductBrandDto>> GetBrandsAsync(CancellationToken ct = default)
    {
        List<Brand> brands = await store.ListAsync(store.Query<Brand>().OrderBy(b => b.Name), ct);
        // Only brand ids of non-deleted products are fetched and grouped in memory; brands with no
        // products get 0 through GetValueOrDefault.
        List<Guid> assigned = await store.ListAsync(store.Query<Product>()
            .Where(p => p.BrandId != null && p.DeletedUtc == null)
            .Select(p => p.BrandId!.Value), ct);
        Dictionary<Guid, int> counts = assigned.GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());
        return [.. brands.Select(b => new ProductBrandDto(b.Id, b.Name, b.IsActive, counts.GetValueOrDefault(b.Id)))];
    }

    /// <summary>
    /// Crea o actualiza una marca. El nombre, en mayúsculas, no admite duplicados.
    /// </summary>
    public async Task<ProductBrandDto> SaveBrandAsync(Actor actor, Guid? id, SaveProductBrandRequest request, CancellationToken ct = default)
    {
        actor.Require("catalog.manage");
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new AppException(AppErrorKind.Validation, "brand.name_required", "Indique el nombre de la marca.");
        }

        // The uniqueness check runs on the normalized name, so two inputs that Names.Upper maps to
        // the same text count as duplicates.
        string name = Names.Upper(request.Name);
        // On create id is null, so every brand with the same name counts as a conflict; on update
        // the brand itself is excluded.
        if (await store.AnyAsync(store.Query<Brand>().Where(b => b.Name == name && b.Id != id), ct))
        {
            throw AppException.Conflict("brand.name_taken", $"Ya existe la marca {name}.");
        }

        Brand brand;
        if (id is null)
        {
            brand = new Brand(name);
            // Update is also called after construction so that IsActive from the request applies
            // to a new brand.
            brand.Update(name, request.IsActive);
            store.Add(brand);
        }
        else
        {
            brand = await store.FirstOrDefaultAsync(store.Query<Brand>().Where(b => b.Id == id), ct)
                ?? throw AppException.NotFound("brand.not_found", "Marca no encontrada.");
            brand.Update(name, request.IsActive);
        }

        await unitOfWork.SaveChangesAsync(ct);
        // The product count is returned as 0 instead of being recounted.
        return new ProductBrandDto(brand.Id, brand.Name, brand.IsActive, 0);
    }

    /// <summary>Las unidades de medida con la cantidad de productos que usan cada una.</summary>
    public async Task<IReadOnlyList<UnitDto>> GetUnitsAsync(CancellationToken ct = default)
    {
        List<UnitOfMeasure> units = await store.ListAsync(store.Query<UnitOfMeasure>().OrderBy(u => u.SortOrder).ThenBy(u => u.Name), ct);
        List<string> used = await store.ListAsync(store.Query<Product>().Where(p => p.DeletedUtc == null).Select(p => p.Unit), ct);
        // Products are matched to units by exact code text, so a product whose Unit string differs
        // from every code is counted under no unit.
        Dictionary<string, int> counts = used.GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());
        return [.. units.Select(u => new UnitDto(u.Id, u.Code, u.Name, u.AllowsFraction, u.SortOrder, u.IsActive, counts.GetValueOrDefault(u.Code)))];
    }

    /// <summary>
    /// Crea o actualiza una unidad. La abreviatura no admite duplicados, y no se cambia
    /// mientras un producto la use.
    /// </summary>
    public async Task<UnitDto> SaveUnitAsync(Actor actor, Guid? id, SaveUnitRequest request, CancellationToken ct = default)
    {
        actor.Require("catalog.manage");
        // A null code becomes empty; trimming and upper-casing make " kg " and "KG" the same code
        // for the duplicate check.
        string code = (request.Code ?? string.Empty).Trim().ToUpperInvariant();
        if (await store.AnyAsync(store.Query<UnitOfMeasure>().Where(u => u.Code == code && u.Id != id), ct))
        {
            throw AppException.Conflict("unit.code_taken", $"Ya existe la unidad {code}.");
        }

        UnitOfMeasure unit;
        if (id is null)
        {
            unit = new UnitOfMeasure(code, request.Name, request.AllowsFraction, request.SortOrder);
            store.Add(unit);
        }
        else
        {
            unit = await store.FirstOrDefaultAsync(store.Query<UnitOfMeasure>().Where(u => u.Id == id), ct)
                ?? throw AppException.NotFound("unit.not_found", "Unidad no encontrada.");
            // Products refer to a unit by its code, not its id, so changing the code while live
            // products use it would leave them pointing at a code that no longer exists; name,
            // fraction flag, order and active state can still change.
            if (unit.Code != code && await store.AnyAsync(store.Query<Product>().Where(p => p.Unit == unit.Code && p.DeletedUtc == null), ct))
            {
                throw AppException.Conflict("unit.in_use", $"Hay productos con la unidad {unit.Code}; no se puede cambiar su abreviatura.");
            }

            unit.Update(code, request.Name, request.AllowsFraction, request.SortOrder, request.IsActive);
        }

        await unitOfWork.SaveChangesAsync(ct);
        // As with brands, the returned usage count is 0 and not recomputed.
        return new UnitDto(unit.Id, unit.Code, unit.Name, unit.AllowsFraction, unit.SortOrder, unit.IsActive, 0);
    }

    /// <summary>
    /// La plantilla de importación de clientes o de productos.
    /// </summary>
    public byte[] ImportTemplate(bool customers) => customers ? customerSpreadsheet.Template() : productSpreadsheet.Template(null);

    /// <summary>
    /// File extensions are compared ignoring case, so ".PNG" and ".png" both match.
    /// </summary>
    static readonly HashSet<string> ImageTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".webp", ".avif",
    };

    /// <summary>
    /// Ignores case and diacritic marks under the invariant culture, so "CAFÉ" and "cafe" compare
    /// equal.
    /// </summary>
    static readonly StringComparer CodeComparer =
        StringComparer.Create(System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.CompareOptions.IgnoreCase |
            System.Globalization.CompareOptions.IgnoreNonSpace);

    /// <summary>Posición del valor en la lista, sin distinguir mayúsculas; si no está, int.MaxValue.</summary>
    internal static int IndexOrLast(List<string> values, string value)
    {
        // For ["UND", "KG"], "kg" gives 1 and "LT" gives int.MaxValue, so sorting by this index
        // puts unknown values after every listed one.
        int i = values.FindIndex(v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
        return i < 0 ? int.MaxValue : i;
    }

    /// <summary>La resolución de una fila, para que la previa y la confirmación sean la misma cuenta.</summary>
    sealed partial record ImportPlan(
        int Row, string Code, string Name, bool Exists, string? Category, string? Unit, bool UnitGiven,
        SaleMode Mode, Guid TaxId, decimal Price, decimal? Cost, bool? TrackStock, string? Brand,
        IReadOnlyList<string> Barcodes, IReadOnlyDictionary<Guid, decimal> Stock);
}
