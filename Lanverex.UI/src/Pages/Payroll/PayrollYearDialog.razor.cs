/*
 * Edits one year's payroll values in a dialog. The values are copied into private fields when the
 * component initializes and are edited there. Saving sends them back as a new DTO for the
 * unchanged year and closes the dialog with the saved result.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Payroll;

/// <summary>Salario mínimo / auxilio / UVT de un año.</summary>
public partial class PayrollYearDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Inject] private IPayrollClient Payroll { get; set; } = null!;
    [Parameter, EditorRequired] public PayrollYearDto Year { get; set; } = null!;

    private decimal _min, _aux, _uvt;
    private bool _confirmed;
    private bool _busy;
    private string? _error;

    protected override void OnInitialized()
    {
        _min = Year.MinimumWage;
        _aux = Year.TransportAllowance;
        _uvt = Year.Uvt;
        _confirmed = Year.Confirmed;
    }

    private async Task SaveAsync()
    {
        // _busy is cleared in finally, so the flag resets whether the save succeeds, fails with an
        // ApiException or throws anything else.
        _busy = true;
        _error = null;
        try
        {
            var saved = await Payroll.SavePayrollYearAsync(
                new PayrollYearDto(Year.Year, _min, _aux, _uvt, _confirmed));
            MudDialog!.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
