/*
 * Edits a catalog category's name, sort order and active flag, and, when the Restaurant module is
 * on, the kitchen station and output the category routes to. OnInitializedAsync copies the given
 * category into fields, then loads stations, retail settings and any existing station link,
 * recording the loaded station and output in _loaded. SaveAsync saves the category first and keeps
 * its id in _savedId. It then writes the station link only when it differs from _loaded, and
 * closes the dialog with Ok(true) if no ApiException occurred.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pages.Restaurant;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Catalog;

public partial class CategoryDialog
{
    private string _name = string.Empty;
    private int _order;
    private bool _active = true;
    private bool _busy;
    private string? _error;

    // Dónde sale ESTA categoría (restaurante): una estación y el papel.
    private IReadOnlyList<StationDto>? _stations;
    private Guid? _station;
    private CategoryOutput _output;
    private bool _both;
    /// <summary>
    /// Baseline for change detection in SaveAsync. For a new category it is (null, Both), so a
    /// station pre-selected at load counts as a change and gets saved.
    /// </summary>
    private (Guid? Station, CategoryOutput Output) _loaded;
    /// <summary>
    /// Set once the category save succeeds, so a retry after a failed station save updates that
    /// category instead of creating another.
    /// </summary>
    private Guid? _savedId;

    [CascadingParameter]
    private MudBlazor.IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter]
    public CategoryDto? Category { get; set; }

    [Inject]
    private Lanverex.Contracts.IRestaurantClient Rest { get; set; } = null!;

    [Inject]
    private Lanverex.Contracts.IPosExtrasClient Extras { get; set; } = null!;

    [Inject]
    private Lanverex.Contracts.ICatalogClient Catalog { get; set; } = null!;

    [Inject]
    private ClientSession Session { get; set; } = null!;

    private bool Restaurant => Session.HasModule("Restaurant");

    protected override async Task OnInitializedAsync()
    {
        if (Category is { } c)
        {
            _name = c.Name;
            _order = c.SortOrder;
            _active = c.IsActive;
        }
        // Without the module, _stations stays null, which also makes SaveAsync skip the station
        // link.
        if (!Restaurant) return;

        try
        {
            _stations = await Rest.GetStationsAsync();
            var settings = await Extras.GetRetailSettingsAsync();
            _both = settings.KitchenOutput == KitchenOutputKind.Both;

            // La estación de cada categoría se pregunta por separado.
            CategoryStationDto? info = null;
            if (Category is { } cat)
            {
                var links = await Rest.GetCategoryStationsAsync();
                info = links.FirstOrDefault(s => s.CategoryId == cat.Id);
            }
            if (info is not null)
            {
                _station = info.StationId;
                _output = RestaurantUi.OutputOf(info);
            }
            // Con una sola estación, esa es «su» salida: se propone hecho en
            // vez de dejar al menú en vacío cada vez.
            else if (Category is null && _stations.Count(s => s.IsActive) == 1)
                _station = _stations.First(s => s.IsActive).Id;

            _loaded = Category is null ? (null, CategoryOutput.Both) : (_station, _output);
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;
        var saved = false;
        try
        {
            var dto = await Catalog.SaveCategoryAsync(_savedId ?? Category?.Id,
                new SaveCategoryRequest(_name, _order, _active));

            saved = true;
            _savedId = dto.Id;
            // El enlace con la cocina solo se guarda si cambió.
            if (Restaurant && _stations is not null
                && (_station != _loaded.Station || _output != _loaded.Output))
            {
                // Sin estación la salida queda en ambas.
                var output = _station is null ? CategoryOutput.Both : _output;
                // The output becomes two flags: PrintOnly gives (true, false), ScreenOnly gives
                // (false, true), and Both gives (false, false).
                await Rest.SaveCategoryStationsAsync([
                    new CategoryStationInput(dto.Id, _station, output == CategoryOutput.PrintOnly,
                        output == CategoryOutput.ScreenOnly)
                ]);
            }
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (ApiException ex)
        {
            // The saved flag tells a failed category save apart from a station save that failed
            // after the category was already stored.
            _error = saved ? $"La categoría se guardó, pero falta su cocina: {ex.Message}" : ex.Message;
        }
        finally { _busy = false; }
    }
}
