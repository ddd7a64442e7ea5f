/*
 * Blazor page that lists production stations from the restaurant client, opens a dialog to create
 * or edit one, and runs a station test. The list loads on initialization and again after any
 * dialog closed without cancelling, and API failures appear as snackbar messages.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>
/// Estaciones de producción y la impresora de cada una.
/// </summary>
[RequirePermission("settings.manage")]
public partial class StationsPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private IRestaurantClient Rest { get; set; } = default!;

    /// <summary>
    /// Starts empty so the page can render before the first load; a failed reload leaves the
    /// previous list in place.
    /// </summary>
    private IReadOnlyList<StationDto> _stations = Array.Empty<StationDto>();

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            _stations = await Rest.GetStationsAsync();
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    private async Task EditAsync(StationDto? station)
    {
        var parameters = new DialogParameters<StationDialog>
        {
            { x => x.Station, station },
        };

        // A null station opens the dialog for a new one, titled "Nueva estación".
        var dialog = await Dialogs.ShowAsync<StationDialog>(
            station is null ? "Nueva estación" : station.Name, parameters,
            new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });
        var result = await dialog.Result;
        // Only a confirmed dialog reloads the list; a null or cancelled result leaves it
        // unchanged.
        if (result is not null && !result.Canceled)
            await LoadAsync();
    }

    private async Task TestAsync(StationDto s)
    {
        try
        {
            var outcome = await Rest.TestStationAsync(s.Id);
            Snackbar.Add(outcome, Severity.Info);
        }
        catch (ApiException ex)
        {
            // Test failures show as warnings, while load failures use error severity.
            Snackbar.Add(ex.Message, Severity.Warning);
        }
    }
}
