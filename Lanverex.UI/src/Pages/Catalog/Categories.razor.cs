/*
 * Backs a category management page: categories load on first render only when the session holds
 * "catalog.manage". When the Restaurant module is active, each category's kitchen station and the
 * station names also load for display. Creating or editing goes through a dialog, and deleted
 * categories are viewed through a shared helper. Either path reloads the list only after a
 * confirmed result.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Catalog;

[RequirePermission("catalog.manage")]
public partial class Categories
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private IRestaurantClient Rest { get; set; } = default!;
    [Inject] private ICatalogClient Catalog { get; set; } = default!;

    private bool Restaurant => Session.HasModule("Restaurant");

    /// <summary>Estación de cocina de cada categoría.</summary>
    private Dictionary<Guid, CategoryStationDto> _kitchen = new();
    private Dictionary<Guid, string> _stationNames = new();

    private string KitchenText(Guid id)
    {
        // A dash comes back when the category has no station entry or its station id is null, and
        // also when the id is absent from the name map.
        if (!_kitchen.TryGetValue(id, out var ck) || ck.StationId is not { } sid) return "—";
        // For example, station "Grill" with HiddenFromKitchen set gives "Grill · solo impresa";
        // HiddenFromKitchen is checked before NoPrint.
        return _stationNames.GetValueOrDefault(sid, "—")
            + (ck.HiddenFromKitchen ? " · solo impresa" : ck.NoPrint ? " · solo pantalla" : "");
    }
    private IReadOnlyList<CategoryDto> _items = Array.Empty<CategoryDto>();
    private bool _loading = true;

    protected override Task OnInitializedAsync() =>
        Session.Has("catalog.manage") ? LoadAsync() : Task.CompletedTask;

    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            _items = await Catalog.GetCategoriesAsync();
            // La estación de cocina de cada categoría (sólo con el módulo).
            if (Restaurant)
            {
                var kc = await Rest.GetCategoryStationsAsync();
                // A repeated category id makes ToDictionary throw ArgumentException, which the
                // ApiException handler does not catch.
                _kitchen = kc.ToDictionary(c => c.CategoryId);
                var sts = await Rest.GetStationsAsync();
                _stationNames = sts.ToDictionary(s => s.Id, s => s.Name);
            }
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _loading = false; }
    }

    private async Task EditAsync(CategoryDto? c)
    {
        // A null category opens the dialog for creation, titled "Nueva categoría".
        var parameters = new DialogParameters<CategoryDialog> { { x => x.Category, c } };
        var dialog = await Dialogs.ShowAsync<CategoryDialog>(c is null ? "Nueva categoría" : c.Name,
            parameters, new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });
        var result = await dialog.Result;
        // A canceled result skips the reload.
        if (result is { Canceled: false }) await LoadAsync();
    }

    private async Task ShowDeletedAsync()
    {
        if (await MasterDeletion.ShowDeletedAsync(Dialogs, MasterKind.Category, "Categorías eliminadas")) await LoadAsync();
    }
}
