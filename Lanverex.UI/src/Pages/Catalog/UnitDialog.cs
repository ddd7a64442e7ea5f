/*
 * Edits or creates a catalog unit in a MudBlazor dialog. Fields are copied from the passed unit on
 * init and sent back as a save request. The dialog closes with an OK result only when the save
 * call throws no ApiException.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Catalog;

public partial class UnitDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Parameter] public UnitDto? Unit { get; set; }

    private string _code = string.Empty;
    private string _name = string.Empty;
    private int _order = 100;
    private bool _fraction, _active = true;
    private string? _error;

    protected override void OnInitialized()
    {
        // With no unit passed, the defaults stay: order 100, active, no fractions.
        if (Unit is { } u) { _code = u.Code; _name = u.Name; _order = u.SortOrder; _fraction = u.AllowsFraction; _active = u.IsActive; }
    }

    private async Task SaveAsync()
    {
        try
        {
            // Unit?.Id is null when the dialog was opened without a unit.
            await Master.SaveUnitAsync(Unit?.Id, new SaveUnitRequest(_code, _name, _fraction, _order, _active));
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (ApiException ex) { _error = ex.Message; }
    }
    [Inject] private ICatalogMasterClient Master { get; set; } = default!;
}
