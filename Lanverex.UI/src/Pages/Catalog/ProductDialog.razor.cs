using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pages.Restaurant;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Catalog;

/// <summary>
/// La ficha del producto: crea (Product nulo) o modifica uno. Cierra con el
/// producto guardado, con «limpiar» para abrir otra ficha en blanco (guardar y
/// nuevo), o con «eliminado».
/// </summary>
public partial class ProductDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public ProductDto? Product { get; set; }

    /// <summary>Las categorías que ya tiene quien abre la ficha; si no las pasa, se piden.</summary>
    [Parameter] public IReadOnlyList<CategoryDto>? Categories { get; set; }

    /// <summary>Código con el que empieza un alta (el que se escaneó y no existe).</summary>
    [Parameter] public string? InitialCode { get; set; }

    /// <summary>Abre ya desplegada la parte de cocina (desde la carta del restaurante).</summary>
    [Parameter] public bool OpenRestaurant { get; set; }

    [Inject] private ICatalogClient Catalog { get; set; } = null!;
    [Inject] private ICatalogMasterClient Master { get; set; } = null!;
    [Inject] private ClientSession Session { get; set; } = null!;
    [Inject] private IInventoryAdvancedClient Inventory { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private ITaxSettingsClient TaxSettings { get; set; } = null!;
    [Inject] private ICatalogAdvancedClient Advanced { get; set; } = null!;
    [Inject] private BrowserFiles Files { get; set; } = null!;

    private IReadOnlyList<CategoryDto> _categories = [];
    private IReadOnlyList<TaxRateDto> _taxes = [];
    private IReadOnlyList<UnitDto> _units = [];
    private VariantMatrixEditor? _variants;
    private ProductKitchenPanel? _kitchen;
    private KitEditor? _kit;
    private IReadOnlyList<ProductBrandDto> _brands = [];
    private TaxDefaultsDto? _taxDefaults;

    private string _code = string.Empty;
    private string _name = string.Empty;
    private Guid? _category;
    private Guid _tax;
    private string _unit = string.Empty;
    private SellBy _sellBy = SellBy.Unit;
    private decimal _price, _cost;
    private string? _barcodes;
    private bool _trackStock = true, _quick, _active = true;
    private Guid? _brand;
    private int _warranty;
    private decimal? _minStock, _maxStock;
    private bool _lots, _serials, _asksPrice, _ingredient, _onScale;
    private string? _plu, _scaleKey;
    private ExtraTaxes _extras = new();
    private List<Presentation> _presentations = [];
    private MemoryStream? _photo;
    private string? _photoPreview;
    private bool _removePhoto;
    private bool _busy;
    private string? _error;

    private bool Restaurant => OpenRestaurant || Session.HasModule("Restaurant");

    protected override async Task OnInitializedAsync()
    {
        if (Product is { } p)
        {
            _code = p.Code; _name = p.Name; _category = p.CategoryId; _tax = p.TaxRateId;
            _unit = p.Unit; _sellBy = p.SellBy; _price = p.Price; _cost = p.Cost;
            _barcodes = string.Join(", ", p.Barcodes);
            _trackStock = p.TrackStock; _quick = p.IsQuickAccess; _active = p.IsActive;
            _brand = p.BrandId; _warranty = p.WarrantyMonths; _minStock = p.MinStock; _maxStock = p.MaxStock;
            _lots = p.TracksLots; _serials = p.TracksSerials; _asksPrice = p.AsksPrice; _ingredient = p.IsIngredient;
            _onScale = p.Plu is not null; _plu = p.Plu; _scaleKey = p.ScaleKey;
            if (p.AdditionalTaxes is { } x)
                _extras = new() { Liquor = x.Liquor, LiquorPerUnit = x.LiquorPerUnit, SugaryDrink = x.SugaryDrink,
                    SugaryDrinkPerUnit = x.SugaryDrinkPerUnit, UltraProcessed = x.UltraProcessed, UltraProcessedPercent = x.UltraProcessedPercent };
            _presentations = (p.Presentations ?? []).Select(x => new Presentation
                { Id = x.Id, Name = x.Name, Factor = x.Factor, Price = x.Price, Barcode = x.Barcode, Purchase = x.Purchase }).ToList();
        }
        else if (!string.IsNullOrWhiteSpace(InitialCode))
        {
            _code = InitialCode.Trim();
        }

        try
        {
            _categories = Categories ?? await Catalog.GetCategoriesAsync();
            _taxes = await Catalog.GetTaxesAsync();
            _units = await Master.GetUnitsAsync();
            _brands = await Master.GetBrandsAsync();
            _taxDefaults = await TaxSettings.GetTaxDefaultsAsync();
        }
        catch (ApiException ex) { _error = ex.Message; }

        // Un alta propone el impuesto por defecto (si no, el primero activo) y la primera unidad activa.
        if (Product is null)
        {
            _tax = _taxDefaults?.EffectiveTaxRateId ?? _taxes.FirstOrDefault(t => t.IsActive)?.Id ?? Guid.Empty;
            _unit = _units.FirstOrDefault(u => u.IsActive)?.Code ?? string.Empty;
        }
    }

    /// <summary>Imprime o descarga etiquetas del producto (<see cref="LabelQuickDialog"/>).</summary>
    private Task LabelsAsync() => Dialogs.ShowAsync<LabelQuickDialog>("Etiquetas de " + Product!.Name,
        new DialogParameters<LabelQuickDialog> { { x => x.ProductId, Product.Id }, { x => x.ProductName, Product.Name } },
        new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });

    /// <summary>El mínimo y el máximo del producto en cada bodega: se guardan los que cambiaron.</summary>
    private async Task LimitsAsync()
    {
        if (Product is not { } p) return;
        _error = null;
        try
        {
            var current = (await Inventory.GetStockPoliciesAsync(null, p.Code)).Where(x => x.ProductId == p.Id)
                .Select(x => new WarehouseLimitsDialog.WarehouseLimit(x.WarehouseId, x.Id, x.Min, x.Max)).ToList();
            var dialog = await Dialogs.ShowAsync<WarehouseLimitsDialog>("Mínimos y máximos de " + p.Name,
                new DialogParameters<WarehouseLimitsDialog> { { x => x.Current, current }, { x => x.ProductMin, p.MinStock }, { x => x.ProductMax, p.MaxStock } },
                new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
            if ((await dialog.Result) is not { Canceled: false, Data: List<WarehouseLimitsDialog.WarehouseLimit> limits }) return;
            // A row left empty that never had a policy is not sent.
            foreach (var l in limits.Where(l => !current.Contains(l) && (l.PolicyId is not null || l.Min is not null || l.Max is not null)))
                await Inventory.SaveStockPolicyAsync(l.PolicyId, new SaveStockPolicyRequest(p.Id, l.WarehouseId, l.Min, l.Max));
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>La foto elegida se achica en el navegador y sube al guardar.</summary>
    private async Task PickPhotoAsync(IBrowserFile? file)
    {
        if (file is null) return;
        _busy = true;
        try
        {
            _photo = await Files.CompressImageAsync(file);
            _photoPreview = "data:image/jpeg;base64," + Convert.ToBase64String(_photo.ToArray());
            _removePhoto = false;
        }
        catch (Exception ex) when (ex is IOException or JSException or InvalidOperationException)
        {
            _error = "No se pudo leer la imagen: " + ex.Message;
        }
        finally { _busy = false; }
    }

    /// <summary>La foto que se ve: la recién elegida, o la guardada mientras no se quite.</summary>
    private string? PhotoSrc => _photoPreview
        ?? (Product is { HasImage: true } p && !_removePhoto ? Advanced.ImageUrl(p.Id, p.ImageVersion) : null);

    private void RemovePhoto()
    {
        _photo = null;
        _photoPreview = null;
        _removePhoto = true;
    }

    /// <summary>Guarda con lo de la ficha; la receta del combo y la foto, cuando ya hay producto.</summary>
    private async Task SaveAsync(bool another)
    {
        _busy = true;
        _error = null;
        try
        {
            var p = Product;
            var barcodes = (_barcodes ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var saved = await Catalog.SaveProductAsync(p?.Id, new SaveProductRequest(
                _code, _name, _category, _unit, _sellBy, _tax, _price, _cost,
                _trackStock, _active, _quick, barcodes,
                _onScale ? _plu : null, _minStock, _maxStock, _lots, _serials, _warranty,
                _presentations.Select(x => new PresentationDto(x.Id, x.Name ?? "", x.Factor, x.Price, x.Barcode ?? "", x.Purchase)).ToList(),
                _brand, new AdditionalTaxesDto(_extras.Liquor, _extras.LiquorPerUnit, _extras.SugaryDrink,
                    _extras.SugaryDrinkPerUnit, _extras.UltraProcessed, _extras.UltraProcessedPercent),
                _ingredient, _onScale ? _scaleKey : null, _onScale ? true : p?.Plu is null ? null : false, _asksPrice));

            // Lo que cuelga del producto se guarda cuando ya tiene id.
            if (_variants is { HasPending: true }) await _variants.CreateForAsync(saved.Id);
            if (_kitchen is { Changed: true }) await _kitchen.SaveAsync(saved.Id);
            if (_kit is { Changed: true }) await _kit.SaveAsync(saved.Id);
            if (_photo is not null) saved = await Advanced.UploadImageAsync(saved.Id, _photo, "foto.jpg");
            else if (_removePhoto && saved.HasImage) saved = await Advanced.DeleteImageAsync(saved.Id);

            MudDialog.Close(another ? DialogResult.Ok("limpiar") : DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>Los impuestos adicionales mientras se editan.</summary>
    private sealed class ExtraTaxes
    {
        public bool Liquor, SugaryDrink, UltraProcessed;
        public decimal LiquorPerUnit, SugaryDrinkPerUnit, UltraProcessedPercent;
    }

    /// <summary>Una presentación mientras se edita.</summary>
    private sealed class Presentation
    {
        public Guid? Id;
        public string? Name, Barcode;
        public decimal Factor, Price;
        public bool Purchase;
    }
}
