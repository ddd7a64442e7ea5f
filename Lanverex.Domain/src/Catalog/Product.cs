using Lanverex.Domain.Common;
using System.Text;

namespace Lanverex.Domain.Catalog;

/// <summary>
/// Producto del catálogo. El nombre se guarda en mayúsculas; el borrado es
/// lógico (<see cref="MarkDeleted"/>).
/// </summary>
public class Product : Entity, IDeletable
{
    public const int MaxBarcodes = 20;

    private readonly List<ProductBarcode> _barcodes = new();
    private readonly List<ProductPresentation> _presentations = new();
    private readonly List<KitComponent> _components = new();

    private Product()
    {
        Name = Unit = string.Empty;
        Code = string.Empty;
    }

    public Product(string code, string name, Guid? categoryId, string unit,
                   SaleMode saleMode, Guid taxRateId, decimal price, decimal cost,
                   bool trackStock)
    {
        Name = Unit = string.Empty;
        Code = string.Empty;
        Kind = ProductKind.Standard;
        // Kind must be Standard before Update runs, because Update derives TrackStock from Kind.
        // Cost is not part of Update, so it is set afterwards and rounded there.
        Update(code, name, categoryId, unit, saleMode, taxRateId, price, trackStock, true, false);
        SetCost(cost);
    }

    public string Code { get; private set; }
    public string Name { get; private set; }
    public Guid? CategoryId { get; private set; }
    public string Unit { get; private set; }
    public SaleMode SaleMode { get; private set; }
    public Guid TaxRateId { get; private set; }
    public TaxRate TaxRate { get; private set; } = null!;
    public decimal Price { get; private set; }
    public decimal Cost { get; private set; }
    public bool TrackStock { get; private set; }
    public bool IsActive { get; private set; }
    public bool IsQuickAccess { get; private set; }

    public ProductKind Kind { get; private set; } = ProductKind.Standard;

    /// <summary>Unidades que rinde la receta de un kit.</summary>
    public decimal RecipeYield { get; private set; } = 1m;

    /// <summary>
    /// Insumo: el producto se ocupa en otros (en un combo, por ejemplo)
    /// pero no se vende. Un producto estándar solo puede serlo si controla
    /// inventario — es lo que se descuenta.
    /// </summary>
    public bool IsIngredient { get; private set; }
    public void SetIngredient(bool isIngredient)
    {
        if (isIngredient && Kind == ProductKind.VariantTemplate)
            throw new DomainException("product.ingredient_kind",
                "Una plantilla de variantes no puede ser insumo.");
        // This is checked against the current TrackStock, so stock tracking must be enabled
        // through Update before marking an ingredient.
        if (isIngredient && Kind == ProductKind.Standard && !TrackStock)
            throw new DomainException("product.ingredient_stock",
                "Un insumo debe controlar inventario: es lo que se descuenta.");
        IsIngredient = isIngredient;
        // An ingredient is never sellable, so it cannot stay on the quick-access list.
        if (isIngredient) IsQuickAccess = false;
    }

    /// <summary>Precio abierto: en la venta pide el precio cada vez.</summary>
    public bool AsksPrice { get; private set; }
    public void SetAsksPrice(bool asksPrice) => AsksPrice = asksPrice;

    public IReadOnlyCollection<ProductBarcode> Barcodes => _barcodes;
    public IReadOnlyCollection<ProductPresentation> Presentations => _presentations;
    public IReadOnlyCollection<KitComponent> Components => _components;

    /// <summary>Normalizado (mayúsculas, sin tildes) para el unique de la base.</summary>
    public string NameKey { get; private set; } = string.Empty;
    public string CodeKey { get; private set; } = string.Empty;

    public Guid? ParentId { get; private set; }
    public string? Attribute1Name { get; private set; }
    public string? Attribute1Values { get; private set; }
    public string? Attribute2Name { get; private set; }
    public string? Attribute2Values { get; private set; }
    public string? Attribute1Value { get; private set; }
    public string? Attribute2Value { get; private set; }

    public string? Plu { get; private set; }
    public string? ScaleKey { get; private set; }
    public string? ImageFile { get; private set; }
    public decimal? MinStock { get; private set; }
    public decimal? MaxStock { get; private set; }
    public bool TracksLots { get; private set; }
    public bool TracksSerials { get; private set; }
    public int WarrantyMonths { get; private set; }

    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        IsActive = false;
        IsQuickAccess = false;
        Plu = null;
        ScaleKey = null;
        _barcodes.Clear();   // el código queda libre para otro producto
        // Las presentaciones también dejan de honrar su código: un producto
        // distinto puede reutilizar el valor
        foreach (var p in _presentations) p.Update(p.Name, p.Factor, p.Price, null);
        DeletedUtc = nowUtc;
        DeletedById = userId;
    }
    /// <summary>
    /// Restore does not bring back the barcodes, PLU, scale key or presentation barcodes cleared on
    /// deletion.
    /// </summary>
    public void Restore()
    {
        DeletedUtc = null;
        DeletedById = null;
        IsActive = true;
    }

    /// <summary>Mueve el producto a otra categoría (arrastrar en "organizar" el catálogo).</summary>
    public void MoveToCategory(Guid categoryId) => CategoryId = categoryId;

    /// <summary>Admite cantidad fraccionaria: todo modo de venta salvo por unidad.</summary>
    public bool AllowsFraction => SaleMode != SaleMode.Unit;

    /// <summary>Se puede vender: activo, no plantilla de variantes ni insumo.</summary>
    public bool IsSellable => IsActive && Kind != ProductKind.VariantTemplate && !IsIngredient;
    // el INSUMO no se vende: es materia prima que un plato consume

    /// <summary>
    /// Receta (kit) que se produce por lotes: el kit lleva su propio stock.
    /// </summary>
    public bool ProducedInBatches { get; private set; }
    public void SetProducedInBatches(bool produced)
    {
        if (produced && Kind != ProductKind.Kit)
            throw new DomainException("product.produced_kind",
                "Solo una receta (combo o preparación) se produce por lotes.");
        ProducedInBatches = produced;
        // For a kit, TrackStock follows the flag. Other kinds only get past the check with false,
        // and their TrackStock is left as it was.
        if (Kind == ProductKind.Kit) TrackStock = produced;
    }

    /// <summary>
    /// PREPARACIÓN: un kit que NO se vende directo —alimenta a otros
    /// productos cuando estos se venden.
    /// </summary>
    public bool IsPreparation => Kind == ProductKind.Kit && IsIngredient;

    /// <summary>Cantidad del componente que consume una unidad del kit.</summary>
    public decimal PerUnit(KitComponent component)
        => component.Quantity / (RecipeYield <= 0 ? 1 : RecipeYield);

    public string DisplayName => Name;

    public void Update(string code, string name, Guid? categoryId, string unit,
                       SaleMode saleMode, Guid taxRateId, decimal price,
                       bool trackStock, bool isActive, bool isQuickAccess)
    {
        // A null result from Fields.Code becomes the required-code error. The code is limited to
        // 40 characters and is stored with its accents removed.
        var cleanCode = Fields.Code(code, "el código del producto", 40)
            ?? throw new DomainException("product.code_required", "El producto necesita un código.");
        var cleanName = Fields.Required(name, "el nombre del producto", 150, "product.name_required");

        if (price < 0)
            throw new DomainException("product.price_negative", "El precio no puede ser negativo.");
        if (taxRateId == Guid.Empty)
            throw new DomainException("product.tax_required", "Seleccione el impuesto del producto.");

        Code = Fields.WithoutAccents(cleanCode);
        Name = Names.Upper(cleanName);
        CategoryId = categoryId;
        // A blank unit defaults to "UND".
        Unit = string.IsNullOrWhiteSpace(unit) ? "UND" : unit.Trim().ToUpperInvariant();
        SaleMode = saleMode;
        TaxRateId = taxRateId;
        Price = price;
        // Only a standard product honours trackStock. A kit tracks stock only when it is produced
        // in batches, and a variant template never does.
        TrackStock = (Kind == ProductKind.Standard && trackStock)
                     || (Kind == ProductKind.Kit && ProducedInBatches);
        IsActive = isActive;
        IsQuickAccess = isQuickAccess;
    }

    /// <summary>PLU, stock mínimo/máximo, control por lote/serie y garantía.</summary>
    public void UpdateExtras(string? plu, decimal? minStock, decimal? maxStock,
                             bool tracksLots, bool tracksSerials, int warrantyMonths)
    {
        // A null limit makes these lifted comparisons false. Each limit is therefore optional, and
        // the min/max order is checked only when both are given.
        if (minStock < 0 || maxStock < 0)
            throw new DomainException("product.stock_limits", "Mínimo y máximo no pueden ser negativos.");
        if (minStock.HasValue && maxStock.HasValue && maxStock.Value < minStock.Value)
            throw new DomainException("product.stock_limits", "El máximo no puede ser menor que el mínimo.");
        // Both ends of the range are inclusive.
        if (warrantyMonths is < 0 or > 240)
            throw new DomainException("product.warranty", "La garantía debe estar entre 0 y 240 meses.");
        // AllowsFraction comes from SaleMode, so a sale mode change must go through Update before
        // serials can be enabled.
        if (tracksSerials && AllowsFraction)
            throw new DomainException("product.serials_fraction",
                "Un producto con número de serie se vende por unidad.");
        if (tracksLots && tracksSerials)
            throw new DomainException("product.lots_serials", "Use lotes o números de serie, no ambos.");
        // Kits and variant templates cannot use lots or serials.
        if ((tracksLots || tracksSerials) && Kind != ProductKind.Standard)
            throw new DomainException("product.tracking_kind",
                "Lotes y series aplican a productos estándar.");

        // A blank PLU is stored as null.
        Plu = string.IsNullOrWhiteSpace(plu) ? null : plu.Trim();
        MinStock = minStock;
        MaxStock = maxStock;
        TracksLots = tracksLots;
        TracksSerials = tracksSerials;
        WarrantyMonths = warrantyMonths;
    }

    /// <summary>
    /// Tecla de la balanza a la que se asigna el producto (número de hasta
    /// 3 dígitos).
    /// </summary>
    public void SetScaleKey(string? key)
    {
        key = string.IsNullOrWhiteSpace(key) ? null : key.Trim();
        if (key is not null && (key.Length > 3 || !key.All(char.IsAsciiDigit)))
            throw new DomainException("product.scale_key", "La tecla de la balanza es un número de hasta 3 dígitos.");
        // The PLU is set by UpdateExtras, so that call must come first. A blank key clears the
        // assignment. "7" and "007" pass, while "1234" and "A1" do not.
        if (key is not null && Plu is null)
            throw new DomainException("product.scale_key_plu", "Para usar una tecla en la balanza, indique primero el PLU.");
        ScaleKey = key;
    }

    /// <summary>Nombre del archivo de imagen del producto.</summary>
    public void SetImage(string? fileName) => ImageFile = fileName;

    /// <summary>Marca del producto.</summary>
    public Guid? BrandId { get; private set; }
    public void SetBrand(Guid? brandId) => BrandId = brandId;

    /// <summary>Cambia el precio de venta.</summary>
    public void SetPrice(decimal price)
    {
        if (price < 0)
            throw new DomainException("product.price_negative", "El precio no puede ser negativo.");
        Price = price;
    }

    /// <summary>Fija el costo, redondeado a 4 decimales.</summary>
    public void SetCost(decimal cost)
    {
        if (cost < 0)
            throw new DomainException("product.cost_negative", "El costo no puede ser negativo.");
        // Math.Round rounds halves to even by default: 2.00005 becomes 2.0000 and 2.00015 becomes
        // 2.0002.
        Cost = Math.Round(cost, 4);
    }

    /// <summary>Aplica el reemplazo completo de la colección de códigos de barras.</summary>
    public void SetBarcodes(IEnumerable<string> codes)
    {
        // Entries are trimmed, blanks are dropped and duplicates are removed case-sensitively
        // before the limit applies. So 25 entries with 5 repeats still fit within 20.
        var clean = codes.Select(c => c.Trim()).Where(c => c.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        if (clean.Count > MaxBarcodes)
            throw new DomainException("product.too_many_barcodes", $"Máximo {MaxBarcodes} códigos de barras por producto.");
        if (clean.Any(c => c.Length > 64))
            throw new DomainException("product.barcode_length", "Código de barras demasiado largo.");
        var spaced = clean.FirstOrDefault(c => c.Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch)));
        if (spaced is not null)
            throw new DomainException("product.barcode_spaces",
                $"El código de barras «{spaced}» no lleva espacios.");

        // Barcodes that are still present keep their existing objects and only new codes are
        // added. An empty input removes them all.
        _barcodes.RemoveAll(b => !clean.Contains(b.Code));
        foreach (var code in clean.Where(c => _barcodes.All(b => b.Code != c)))
            _barcodes.Add(new ProductBarcode(Id, code));
    }

    /// <summary>Valida la cantidad de una línea de venta.</summary>
    public void ValidateQuantity(decimal quantity)
    {
        if (quantity <= 0)
            throw new DomainException("sale.quantity_positive", "La cantidad debe ser mayor que cero.");
        // With unit sale mode, 2.0 is accepted and 1.5 is rejected. Other modes accept any
        // positive amount.
        if (!AllowsFraction && quantity != decimal.Truncate(quantity))
            throw new DomainException("sale.quantity_integer", $"{Name} se vende por unidad: la cantidad debe ser entera.");
    }

    /// <summary>
    /// Reemplaza las presentaciones del producto (UND, SIXPACK…).
    /// Las que ya existen se conservan —con su historial de precios— salvo las
    /// que el caller ya no trae.
    /// </summary>
    public void SetPresentations(IEnumerable<(Guid? Id, string Name, decimal Factor, decimal Price, string? Barcode)> items)
        => SetPresentations(items.Select(i => (i.Id, i.Name, i.Factor, i.Price, i.Barcode, false)));

    /// <summary>Como <see cref="SetPresentations"/>, marcando la presentación de compra.</summary>
    public void SetPresentations(
        IEnumerable<(Guid? Id, string Name, decimal Factor, decimal Price, string? Barcode, bool PurchaseDefault)> items)
    {
        var list = items.ToList();
        if (list.Count(p => p.PurchaseDefault) > 1)
            throw new DomainException("product.presentation_purchase",
                "Solo una presentación puede ser la de compra.");
        // An empty list passes for any kind and removes every presentation.
        if (list.Count > 0 && Kind != ProductKind.Standard)
            throw new DomainException("product.presentations_kind", "Las presentaciones aplican a productos estándar.");
        // Names are compared trimmed and uppercased, so "Six" and " SIX " count as duplicates.
        if (list.Select(p => p.Name.Trim().ToUpperInvariant()).Distinct().Count() != list.Count)
            throw new DomainException("product.presentation_duplicate", "Hay presentaciones con el mismo nombre.");

        var keep = new List<ProductPresentation>();
        foreach (var p in list)
        {
            // Matching is by Id only. A null or unknown Id creates a new presentation instead of
            // failing.
            var existing = p.Id is { } pid
                ? _presentations.FirstOrDefault(e => e.Id == pid)
                : null;
            if (existing is null)
            {
                existing = new ProductPresentation(Id, p.Name, p.Factor, p.Price, p.Barcode);
                _presentations.Add(existing);
            }
            else
            {
                existing.Update(p.Name, p.Factor, p.Price, p.Barcode);
            }
            // This is set on every kept presentation, so the previous purchase default is cleared
            // unless it is sent again. Having none marked is allowed.
            existing.IsPurchaseDefault = p.PurchaseDefault;
            keep.Add(existing);
        }
        // Any presentation the caller did not send is dropped.
        _presentations.RemoveAll(p => !keep.Contains(p));
    }

    /// <summary>
    /// Convierte el producto en combo/kit. La RECETA rinde <paramref name="recipeYield"/>
    /// unidades: cada componente aporta su cantidad dividida por el rinde
    /// (RECETARIO: 20 salchipapas por 2 kilos de papa ⇒ 100 g por unidad).
    /// </summary>
    public void MakeKit(IEnumerable<(Guid ComponentProductId, decimal Quantity)> components,
                        decimal recipeYield = 1m)
    {
        var list = components.ToList();
        // Every check runs before any field changes, so a rejected call leaves the product as it
        // was.
        if (recipeYield <= 0)
            throw new DomainException("kit.yield", "El rendimiento de la receta debe ser mayor que cero.");
        if (list.Count == 0)
            throw new DomainException("kit.empty", "El combo necesita al menos un componente.");
        if (list.Any(c => c.ComponentProductId == Id))
            throw new DomainException("kit.self", "Un combo no puede contenerse a sí mismo.");
        if (list.Any(c => c.Quantity <= 0))
            throw new DomainException("kit.quantity", "Las cantidades de los componentes deben ser mayores que cero.");
        if (list.Select(c => c.ComponentProductId).Distinct().Count() != list.Count)
            throw new DomainException("kit.duplicate", "Hay componentes repetidos.");
        // A variant (one with a ParentId) or a template cannot become a kit.
        if (ParentId is not null || Kind == ProductKind.VariantTemplate)
            throw new DomainException("kit.kind", "Una variante o plantilla no puede ser combo.");

        Kind = ProductKind.Kit;
        RecipeYield = recipeYield;
        // A kit carries stock only as a batch recipe. Lots, serials and presentations apply only
        // to standard products, so they are dropped, and existing components are replaced
        // wholesale.
        TrackStock = ProducedInBatches;
        TracksLots = TracksSerials = false;
        _presentations.Clear();
        _components.Clear();
        foreach (var (compId, qty) in list)
            _components.Add(new KitComponent(Id, compId, qty));
    }

    /// <summary>Vuelve el producto a uno normal (deja de ser combo o plantilla de variantes).</summary>
    public void MakeStandard()
    {
        // Components are cleared only when the product was a kit.
        if (Kind == ProductKind.Kit) _components.Clear();
        if (Kind != ProductKind.VariantTemplate) Kind = ProductKind.Standard;
        RecipeYield = 1;
        ProducedInBatches = false;
        if (IsIngredient && !TrackStock) IsIngredient = false;   // un insumo debe controlar stock
    }

    // ── Variantes: un producto con atributos que se vende/compra/cuenta
    //    por separado (talla, color, sabor). La «plantilla»
    //    (Kind.VariantTemplate) guarda la matriz de atributos; cada combinación
    //    es un producto hijo (ParentId = plantilla) con nombre compuesto y
    //    valores fijos (Attribute1Value/2Value). La plantilla no lleva stock
    //    (lo llevan las variantes).

    /// <summary>Convierte el producto en plantilla de variantes (atributos Values separados por "|").</summary>
    public void MakeVariantTemplate(string attribute1Name, IReadOnlyList<string> values1,
                                    string? attribute2Name, IReadOnlyList<string>? values2)
    {
        // A variant cannot become a template.
        if (ParentId is not null)
            throw new DomainException("variant.nested", "Una variante no puede tener variantes.");
        if (Kind == ProductKind.Kit)
            throw new DomainException("variant.kit", "Un combo no puede tener variantes.");
        // Values that are all blank join to an empty string and are rejected like a missing list.
        if (string.IsNullOrWhiteSpace(attribute1Name) || JoinValues(values1).Length == 0)
            throw new DomainException("variant.attribute_required",
                "Indique el atributo y sus valores (por ejemplo Talla: S, M, L).");

        var name2 = string.IsNullOrWhiteSpace(attribute2Name) ? null : attribute2Name.Trim();
        // The second attribute is optional. A blank name drops its values, and a name without
        // values is rejected.
        var joined2 = name2 is null ? null : JoinValues(values2!);
        if (name2 is not null && string.IsNullOrEmpty(joined2))
            throw new DomainException("variant.attribute_required", $"Indique los valores de {name2}.");

        Kind = ProductKind.VariantTemplate;
        TrackStock = false;          // el stock lo llevan las variantes
        TracksLots = TracksSerials = false;
        _presentations.Clear();
        Attribute1Name = attribute1Name.Trim();
        Attribute1Values = JoinValues(values1);
        Attribute2Name = name2;
        Attribute2Values = joined2;
    }

    /// <summary>Los valores posibles del atributo 1/2 (array vacío si falta).</summary>
    public IReadOnlyList<string> Values1 => (Attribute1Values ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries);
    public IReadOnlyList<string> Values2 => (Attribute2Values ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Crea la variante hija con valor1 (y valor2) de esta plantilla, SKU compuesto y nombre humano.</summary>
    public Product CreateVariant(string value1, string? value2, decimal? price = null)
    {
        if (Kind != ProductKind.VariantTemplate)
            throw new DomainException("variant.not_template", "El producto no tiene matriz de variantes.");

        // Example: values "Rojo" and "M" give the slug "ROJO-M", so code CAM01 becomes
        // CAM01-ROJO-M and the name gets " Rojo / M". A blank value2 is left out of both.
        var slug = string.Join('-', new[] { value1, value2 }.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => Slug(v!)));
        var combo = string.Join(" / ", new[] { value1, value2 }.Where(v => !string.IsNullOrWhiteSpace(v)));

        // The variant copies category, unit, sale mode, tax and cost, always tracks stock, and
        // takes the template price unless one is given. ParentId is set by the initializer after
        // the constructor has run.
        var v = new Product(Code + "-" + slug, Name + " " + combo, CategoryId, Unit, SaleMode, TaxRateId, price ?? Price, Cost, true)
        {
            ParentId = Id,
            Attribute1Value = value1.Trim(),
            Attribute2Value = string.IsNullOrWhiteSpace(value2) ? null : value2.Trim(),
        };
        // The PLU is not copied, and lots and serials start off.
        v.UpdateExtras(null, MinStock, MaxStock, false, false, WarrantyMonths);
        // This can throw when a price override is below the template's ICL per unit.
        v.SetAdditionalTaxes(HasLiquorTax, LiquorTaxPerUnit, HasSugaryDrinkTax, SugaryDrinkTaxPerUnit,
                             HasUltraProcessedTax, UltraProcessedTaxPercent);
        return v;
    }

    private static string Slug(string s)
    {
        // FormD splits an accented letter into its base letter plus a mark, and the mark is
        // dropped as non-ASCII, so "Única" gives "UNICA". The result is capped at 10 characters,
        // and "X" is used when nothing is left.
        var a = new string(s.Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD)
            .Where(c => char.IsLetterOrDigit(c) && c < 128).ToArray());
        return a.Length == 0 ? "X" : a[..Math.Min(a.Length, 10)];
    }

    /// <summary>
    /// Values are trimmed, blanks are dropped and repeats are removed ignoring case, keeping the
    /// first spelling: ["S", " m", "M"] gives "S|m". A null input yields "".
    /// </summary>
    internal static string JoinValues(IEnumerable<string> v) =>
        string.Join('|', (v ?? Array.Empty<string>()).Select(x => x.Trim())
            .Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
    // ── Desglose de impuestos específicos colombianos ─────────
    // El IVA sigue siendo la tasa del producto; estos son los tributos
    // ADICIONALES que van en la línea y la factura discrimina.

    /// <summary>ICL (licorera): $ por unidad comercial.</summary>
    public bool HasLiquorTax { get; private set; }
    public decimal LiquorTaxPerUnit { get; private set; }

    /// <summary>IBUA (bebida azucarada): valor por unidad.</summary>
    public bool HasSugaryDrinkTax { get; private set; }
    public decimal SugaryDrinkTaxPerUnit { get; private set; }

    /// <summary>ICUI (ultraprocesado): porcentaje sobre la base gravable.</summary>
    public bool HasUltraProcessedTax { get; private set; }
    public decimal UltraProcessedTaxPercent { get; private set; }

    public void SetAdditionalTaxes(bool liquor, decimal liquorPerUnit,
                                   bool sugaryDrink, decimal sugaryDrinkPerUnit,
                                   bool ultraProcessed, decimal ultraProcessedPercent)
    {
        // Negative amounts are rejected even when their tax is switched off.
        if (liquorPerUnit < 0 || sugaryDrinkPerUnit < 0)
            throw new DomainException("product.extra_tax_negative",
                "Los impuestos adicionales no pueden ser negativos.");
        // The ICUI rate must be in [0, 100), so 100 itself is rejected.
        if (ultraProcessedPercent < 0 || ultraProcessedPercent >= 100)
            throw new DomainException("product.icui_range",
                "La tarifa del ICUI debe estar entre 0 y 100 %.");
        // With a price of 0 this check is skipped.
        if (liquor && Price > 0 && liquorPerUnit > Price)
            throw new DomainException("product.icl_over_price",
                "El ICL por unidad no puede ser mayor que el precio de venta.");

        HasLiquorTax = liquor;
        // Disabled taxes store 0. ICL keeps 2 decimals and IBUA keeps 4, with halves rounded away
        // from zero, so 1.005 becomes 1.01.
        LiquorTaxPerUnit = liquor ? Math.Round(liquorPerUnit, 2, MidpointRounding.AwayFromZero) : 0;
        HasSugaryDrinkTax = sugaryDrink;
        SugaryDrinkTaxPerUnit = sugaryDrink ? Math.Round(sugaryDrinkPerUnit, 4, MidpointRounding.AwayFromZero) : 0;
        HasUltraProcessedTax = ultraProcessed;
        UltraProcessedTaxPercent = ultraProcessed ? ultraProcessedPercent : 0;
    }
    // La factura de compra puede traer el ICL, el IBUA y el ICUI; se
    // actualizan solo los impuestos que el producto ya tiene activos.
    public void RecordPurchaseTaxes(decimal? liquorPerUnit, decimal? sugaryDrinkPerUnit,
                                    decimal? ultraProcessedPercent)
    {
        // A missing or zero amount leaves the stored value unchanged, and an ICUI rate outside (0,
        // 100) is ignored. Inactive taxes are never switched on here.
        if (HasLiquorTax && liquorPerUnit is { } icl && icl > 0)
            LiquorTaxPerUnit = Math.Round(icl, 2, MidpointRounding.AwayFromZero);
        if (HasSugaryDrinkTax && sugaryDrinkPerUnit is { } ibua && ibua > 0)
            SugaryDrinkTaxPerUnit = Math.Round(ibua, 4, MidpointRounding.AwayFromZero);
        if (HasUltraProcessedTax && ultraProcessedPercent is { } icui && icui > 0 && icui < 100)
            UltraProcessedTaxPercent = icui;
    }
}
