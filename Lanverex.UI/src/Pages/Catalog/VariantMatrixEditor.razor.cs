/*
 * Loads the variant matrix of the bound product, edits its two attribute axes as comma-separated
 * text, and edits single variant cells. When the Product parameter changes to a new id, the
 * current matrix is fetched and its attribute names and values are copied into the form fields.
 * SaveMatrixAsync and CreateForAsync split those fields and send the whole matrix. Edit copies one
 * cell into the price, barcode and active fields, and SaveCellAsync sends them back. Every server
 * reply replaces _matrix.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Catalog;

/// <summary>
/// Plantilla de variantes (ropa/calzado): un producto-plantilla con ejes de atributo, del que se
/// generan y editan las variantes (cada una con código, barras, precio y existencia propios).
/// </summary>
public partial class VariantMatrixEditor
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ICatalogAdvancedClient Advanced { get; set; } = null!;

    [Parameter] public ProductDto? Product { get; set; }
    [Parameter] public EventCallback Changed { get; set; }

    private VariantMatrixDto? _matrix;
    private VariantCellDto? _cell;
    private bool _editing;
    private bool _busy;
    private string? _attr1 = "Talla", _attr2 = "Color", _values1, _values2, _barcode;
    private bool _active = true;
    private decimal _price;
    private Guid? _loadedFor;

    /// <summary>
    /// A null matrix or an empty second axis yields a single null column, so the grid still draws
    /// one cell per first-axis value.
    /// </summary>
    private IReadOnlyList<string> Columns => _matrix?.Values2.Count > 0
        ? _matrix.Values2.Select(v => v).ToList()
        : [null!]; // sin eje 2: una sola columna

    protected override async Task OnParametersSetAsync()
    {
        if (Product is null || Product.Id == _loadedFor) return;
        // The id is recorded before the kind check, so a non-template product is not re-examined
        // on every parameter update.
        _loadedFor = Product.Id;
        if (Product.Kind != ProductType.VariantTemplate) return;

        try
        {
            _matrix = await Advanced.GetVariantsAsync(Product.Id);
            _attr1 = _matrix.Attribute1;
            _values1 = string.Join(", ", _matrix.Values1);
            _attr2 = _matrix.Attribute2;
            _values2 = string.Join(", ", _matrix.Values2);
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    /// <summary>Hay una plantilla escrita aún sin guardar (para crear las variantes con el producto).</summary>
    public bool HasPending => Product is null && Split(_values1).Count > 0;

    /// <summary>Crea la matriz recién guardado el producto-plantilla.</summary>
    public async Task CreateForAsync(Guid productId)
    {
        // The second axis is sent only when it has values; otherwise its name is sent as null too,
        // even if typed.
        var v2 = Split(_values2);
        _matrix = await Advanced.SetVariantMatrixAsync(productId, new VariantMatrixRequest(
            _attr1 ?? "", Split(_values1), v2.Count == 0 ? null : _attr2, v2.Count == 0 ? null : v2));
        // This skips a refetch when the saved product next arrives as the Product parameter.
        // Errors are not caught here and go to the caller.
        _loadedFor = productId;
        _editing = false;
    }

    /// <summary>
    /// For example, " S, M ,,L" gives ["S","M","L"], and null gives an empty list.
    /// </summary>
    private static List<string> Split(string? s) =>
        (s ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();

    private async Task SaveMatrixAsync()
    {
        _busy = true;
        try
        {
            var v2 = Split(_values2);
            _matrix = await Advanced.SetVariantMatrixAsync(Product!.Id, new VariantMatrixRequest(
                _attr1 ?? "", Split(_values1), v2.Count == 0 ? null : _attr2, v2.Count == 0 ? null : v2));
            _editing = false;
            Snackbar.Add($"{_matrix.Cells.Count(c => c.IsActive)} variantes listas.", Severity.Success);
            await Changed.InvokeAsync();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
        finally { _busy = false; }
    }

    private void Edit(VariantCellDto cell)
    {
        _cell = cell;
        _price = cell.Price;
        // Only the first barcode is shown and edited.
        _barcode = cell.Barcodes.FirstOrDefault();
        _active = cell.IsActive;
    }

    private async Task SaveCellAsync()
    {
        _busy = true;
        try
        {
            // Edit must run first, because _cell is dereferenced without a check.
            _matrix = await Advanced.UpdateVariantAsync(_cell!.ProductId,
                new UpdateVariantRequest(_price, _barcode ?? "", _active));
            _cell = null;
            await Changed.InvokeAsync();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
        finally { _busy = false; }
    }
}
