/*
 * Lists catalog units for users holding catalog.manage and opens the unit dialog to add or edit
 * one. The list loads on init and reloads after any dialog that closes without cancel. API errors
 * show in a snackbar and the previous list stays.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Catalog;

[RequirePermission("catalog.manage")]
[Route("/productos/unidades")]
public partial class Units : ComponentBase
{
    private IReadOnlyList<UnitDto> _items = [];
    private bool _loading = true;

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private ICatalogMasterClient Master { get; set; } = default!;

    protected override Task OnInitializedAsync()
    {
        // Without the permission nothing is fetched, so _loading stays true.
        if (!Session.Has("catalog.manage")) { return Task.CompletedTask; }
        return LoadAsync();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        try { _items = await Master.GetUnitsAsync(); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _loading = false; }
    }

    private async Task EditAsync(UnitDto? u)
    {
        // A null unit opens an empty dialog titled for a new unit; otherwise the unit's name is
        // the title.
        var dialog = await Dialogs.ShowAsync<UnitDialog>(u is null ? "Nueva unidad" : u.Name, new DialogParameters<UnitDialog> { { d => d.Unit, u } }, new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
        var result = await dialog.Result;
        if (result is { Canceled: false }) { await LoadAsync(); }
    }
}
