using Microsoft.AspNetCore.Components;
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

    private IReadOnlyList<CategoryDto> _categories = [];
    private IReadOnlyList<TaxRateDto> _taxes = [];
    private IReadOnlyList<UnitDto> _units = [];
    private VariantMatrixEditor? _variants;
    private ProductKitchenPanel? _kitchen;

    private string _code = string.Empty;
    private string _name = string.Empty;
    private Guid? _category;
    private Guid _tax;
    private string _unit = string.Empty;
    private SellBy _sellBy = SellBy.Unit;
    private decimal _price, _cost;
    private string? _barcodes;
    private bool _trackStock = true, _quick, _active = true;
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
        }
        catch (ApiException ex) { _error = ex.Message; }

        // Un alta propone el primer impuesto y la primera unidad activos.
        if (Product is null)
        {
            _tax = _taxes.FirstOrDefault(t => t.IsActive)?.Id ?? Guid.Empty;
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

    /// <summary>
    /// Guarda con lo de la ficha y conserva del producto lo que la ficha no muestra
    /// (lotes, presentaciones, marca, impuestos adicionales...).
    /// </summary>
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
                p?.Plu, p?.MinStock, p?.MaxStock, p?.TracksLots ?? false, p?.TracksSerials ?? false,
                p?.WarrantyMonths ?? 0, p?.Presentations, p?.BrandId, p?.AdditionalTaxes,
                p?.IsIngredient ?? false, p?.ScaleKey, null, p?.AsksPrice ?? false));

            // Lo que cuelga del producto se guarda cuando ya tiene id.
            if (_variants is { HasPending: true }) await _variants.CreateForAsync(saved.Id);
            if (_kitchen is { Changed: true }) await _kitchen.SaveAsync(saved.Id);

            MudDialog.Close(another ? DialogResult.Ok("limpiar") : DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
