/*
 * Backs a dialog that creates or edits a restaurant station. On open it copies any given station
 * into local fields and loads the server's printer list. On save it posts those fields and closes
 * the dialog with the saved station. API failures are shown through _error.
 */
namespace Lanverex.UI.Pages.Restaurant;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;

public partial class StationDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public StationDto? Station { get; set; }
    [Inject] private IRestaurantClient Rest { get; set; } = null!;

    private string? _name;
    private string? _printer;
    private string? _backup;
    private int _order = 10;
    private int _paper = 80;
    private bool _active = true;
    private string? _error;
    private IReadOnlyList<string> _printers = Array.Empty<string>();

    protected override async Task OnInitializedAsync()
    {
        // With no station given, the defaults stay as they are: order 10, 80 mm paper, active.
        if (Station is { } s)
        {
            _name = s.Name;
            _printer = s.Printer;
            _backup = s.BackupPrinter;
            _order = s.SortOrder;
            _paper = s.PaperWidthMm;
            _active = s.IsActive;
        }

        // If the printer lookup fails, the list is left empty and the dialog still opens.
        try { _printers = await Rest.GetServerPrintersAsync(); }
        catch (ApiException) { _printers = Array.Empty<string>(); }
    }

    private async Task SaveAsync()
    {
        // A bare "tcp:" value with no address is stopped here, before any server call.
        if (_printer == "tcp:" || _backup == "tcp:")
        {
            _error = "Escriba la IP de la impresora de red."; return;
        }
        try
        {
            // Station?.Id is null when creating. A missing name is sent as an empty string.
            var saved = await Rest.SaveStationAsync(Station?.Id,
                new SaveStationRequest(_name ?? "", _printer, _backup, _paper, _active, _order));
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
    }
}
