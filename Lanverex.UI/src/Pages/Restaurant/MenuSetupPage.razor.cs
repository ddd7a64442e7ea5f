/*
 * Runs the kitchen menu setup page. It loads stations, modifier groups, category station
 * assignments and the count of active tables, then asks the server-side grid to fetch its current
 * page of products. Each page fetch also brings back product totals, which feed the wizard steps;
 * the first four steps decide whether setup counts as done. Editing a product or assigning
 * stations by category opens a dialog, and everything is reloaded only when that dialog is not
 * canceled. Sold-out toggles are kept in a local map so the row updates without a reload, and that
 * map is cleared on every page fetch.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pages.Catalog;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>
/// El centro de la carta de cocina: el asistente de arranque, el estado por producto (estación,
/// tiempo y opciones) y la disponibilidad. Los ajustes finos de cada plato se abren en su ficha;
/// aquí solo se arma el negocio.
/// </summary>
[RequirePermission("catalog.manage")]
public partial class MenuSetupPage
{
    /// <summary>
    /// Done is null for a step that has no completion check, and Go is the action run when the step
    /// is tapped.
    /// </summary>
    private sealed record Step(int Number, string Title, string State, bool? Done, Func<Task> Go);

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private ICatalogClient Catalog { get; set; } = null!;
    [Inject] private IRestaurantClient Rest { get; set; } = null!;

    private MudDataGrid<ProductKitchenDto> _grid = null!;
    /// <summary>
    /// Per-product sold-out overrides set after a successful toggle. They win over the row's own
    /// value until the next page fetch clears them.
    /// </summary>
    private readonly Dictionary<Guid, bool> _soldOut = [];
    private IReadOnlyList<StationDto> _stations = [];
    private IReadOnlyList<ModifierGroupDto> _groups = [];
    private IReadOnlyList<CategoryStationDto> _categories = [];
    private int _allProducts, _withoutKitchen, _tables;
    private bool _loaded, _showSetup, _onlyWithout;
    private string? _search;
    private Guid? _stationFilter, _categoryFilter;

    private int WithoutKitchen => _withoutKitchen;
    /// <summary>
    /// Step 5 always has Done null, so only steps 1 to 4 count. For example, with stations and
    /// tables present but one category that has products and no station, step 2 is false and setup
    /// is not done.
    /// </summary>
    private bool SetupDone => Steps.Take(4).All(s => s.Done == true);

    /// <summary>El asistente: lo que le falta a un bar recién instalado, y un toque para ir.</summary>
    private IEnumerable<Step> Steps
    {
        get
        {
            var stations = _stations.Count(s => s.IsActive);
            yield return new Step(1, "Estaciones e impresoras", stations > 0
                ? $"{stations} {(stations == 1 ? "estación" : "estaciones")}."
                : "Cree la cocina, el bar… y elija su impresora o pantalla.",
                stations > 0, () => Go("restaurante/estaciones"));

            // Only categories that have products are counted, so an empty category without a
            // station does not hold back step 2.
            var unsent = _categories.Count(c => c.Products > 0 && c.StationId is null);
            yield return new Step(2, "Categorías con su cocina", unsent > 0
                ? $"{unsent} {(unsent == 1 ? "categoría no tiene" : "categorías no tienen")} estación."
                : "Cada categoría sabe a qué estación va.",
                stations > 0 && unsent == 0, CategoryStationsAsync);

            yield return new Step(3, "Platos: opciones y receta",
                WithoutKitchen > 0
                    ? $"{WithoutKitchen} {(WithoutKitchen == 1 ? "plato no sale" : "platos no salen")} a cocina."
                    : "Toque un plato para sus opciones, receta y tiempo.",
                _allProducts > 0 && WithoutKitchen == 0,
                () => FilterAsync(() => _onlyWithout = WithoutKitchen > 0));

            yield return new Step(4, "Plano de mesas", _tables > 0
                ? $"{_tables} {(_tables == 1 ? "mesa" : "mesas")}."
                : "Dibuje las mesas del salón (o atienda solo para llevar).",
                _tables > 0, () => Go("restaurante/plano"));

            yield return new Step(5, "Ajustes del restaurante",
                "Propina, personas por mesa y cómo le llegan los pedidos a la cocina.",
                null, () => Go("restaurante/ajustes"));
        }
    }

    /// <summary>
    /// The page is marked loaded only after the first load and grid reload have finished.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
        _loaded = true;
    }

    private async Task LoadAsync()
    {
        // If any call throws, the fields after it keep their previous values, and the grid is
        // still reloaded below.
        try
        {
            _stations = await Rest.GetStationsAsync();
            _groups = await Rest.GetModifierGroupsAsync();
            _categories = await Rest.GetCategoryStationsAsync();
            var tables = await Rest.GetTablesAsync();
            _tables = tables.Count(t => t.IsActive);
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        await ReloadAsync();
    }

    private async Task<GridData<ProductKitchenDto>> LoadPageAsync(GridState<ProductKitchenDto> state, CancellationToken ct)
    {
        try
        {
            // The number of products to skip is page index times page size. For example, page 2
            // with a size of 25 skips 50 products.
            var page = await Rest.GetProductKitchenPageAsync(new ProductKitchenQuery(
                _search, _categoryFilter, _stationFilter, _onlyWithout,
                state.Page * state.PageSize, state.PageSize), ct);
            _soldOut.Clear();
            // Re-renders only when the totals change, so the wizard texts stay current without an
            // extra render on every page.
            if (page.AllProducts != _allProducts || page.WithoutKitchen != _withoutKitchen)
            {
                (_allProducts, _withoutKitchen) = (page.AllProducts, page.WithoutKitchen);
                StateHasChanged();
            }
            return new GridData<ProductKitchenDto> { Items = page.Items, TotalItems = page.Total };
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
            // When the call fails, the grid shows an empty page instead of throwing.
            return new GridData<ProductKitchenDto> { Items = [], TotalItems = 0 };
        }
    }

    /// <summary>
    /// Before the grid reference is set on first render, _grid is null, so this returns a completed
    /// task and does nothing.
    /// </summary>
    private Task ReloadAsync() => _grid?.ReloadServerData() ?? Task.CompletedTask;
    private Task FilterAsync(Action change) { change(); return ReloadAsync(); }
    /// <summary>
    /// A local override from SoldOutAsync takes priority over the value the server returned with
    /// the row.
    /// </summary>
    private bool SoldOut(ProductKitchenDto item) => _soldOut.TryGetValue(item.ProductId, out var v) ? v : item.SoldOut;

    private Task Go(string href) { Nav.NavigateTo(href); return Task.CompletedTask; }

    /// <summary>La ficha completa del producto, en pestañas: ahí se ajusta lo que se vio en la tabla.</summary>
    private async Task EditAsync(ProductKitchenDto item)
    {
        ProductDto product;
        IReadOnlyList<CategoryDto> categories;
        try
        {
            product = await Catalog.GetProductAsync(item.ProductId);
            categories = await Catalog.GetCategoriesAsync();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); return; }

        var result = await (await Dialogs.ShowAsync<ProductDialog>(product.Name, new DialogParameters<ProductDialog>
        {
            { x => x.Product, product },
            { x => x.Categories, categories },
            { x => x.OpenRestaurant, true }
        }, new DialogOptions { MaxWidth = MaxWidth.ExtraExtraLarge, FullWidth = true })).Result;
        // Reloads stations, categories, tables and the grid only when the dialog closed with a
        // result.
        if (result is not null && !result.Canceled) await LoadAsync();
    }

    /// <summary>
    /// A null or unknown id shows a dash.
    /// </summary>
    private string StationName(Guid? id) => _stations.FirstOrDefault(s => s.Id == id)?.Name ?? "—";

    /// <summary>Estación por categoría, en bloque.</summary>
    private async Task CategoryStationsAsync()
    {
        var result = await (await Dialogs.ShowAsync<CategoryStationsDialog>("Estación por categoría",
            new DialogParameters<CategoryStationsDialog> { { x => x.Stations, _stations } },
            new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true })).Result;
        if (result is null || result.Canceled) return;
        await LoadAsync();
        // The success message appears only after the dialog is confirmed and the reload has
        // finished.
        Snackbar.Add("Estaciones por categoría guardadas.", Severity.Success);
    }

    /// <summary>Marca el plato agotado o disponible, sin recargar la tabla.</summary>
    private async Task SoldOutAsync(ProductKitchenDto item, bool soldOut)
    {
        // The local map changes only after the server call succeeds. On failure, the row keeps its
        // previous state and a warning is shown.
        try { await Rest.SetSoldOutAsync(item.ProductId, soldOut); _soldOut[item.ProductId] = soldOut; }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
    }
}
