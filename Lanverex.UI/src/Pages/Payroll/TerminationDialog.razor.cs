/*
 * Code-behind for a dialog that previews an employee's termination settlement and then approves
 * it. Startup picks the default last day and cause, and both actions build their request from the
 * same current fields, so the preview and the approval send matching data. A client error is shown
 * as a message, and a successful approval closes the dialog with the returned sheet.
 */
namespace Lanverex.UI.Pages.Payroll;

using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

/// <summary>Diálogo de retiro de un trabajador: previsualiza la
/// liquidación de corte y, con confirmación, registra el retiro.</summary>
public partial class TerminationDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    [Parameter, EditorRequired] public EmployeeDto Employee { get; set; } = default!;

    [Inject] private IPayrollClient Payroll { get; set; } = default!;

    private DateTime? _lastDay = DateTime.Today;
    private TerminationReason _cause = TerminationReason.Resignation;
    private decimal? _indemnity;
    private string? _notes;
    private string? _error;
    private PayrollSheetDto? _sheet;
    private bool _busy;

    protected override void OnInitialized()
    {
        // A contract end of today or later becomes the default last day, with ContractEnded as the
        // cause.
        if (Employee.ContractEnd is { } end && end >= DateOnly.FromDateTime(DateTime.Today))
        {
            _lastDay = PayrollUi.ToDate(end);
            _cause   = TerminationReason.ContractEnded;
        }
    }

    /// <summary>
    /// With no date picked the request uses today, and an indemnity is sent only for
    /// WithoutJustCause.
    /// </summary>
    private TerminationRequest Request() => new(
        PayrollUi.FromDate(_lastDay) ?? DateOnly.FromDateTime(DateTime.Today),
        _cause,
        _cause == TerminationReason.WithoutJustCause ? _indemnity : null,
        _notes);

    private async Task PreviewAsync()
    {
        _busy = true;
        _error = null;
        // A failed preview also clears the sheet, so an earlier result is not left showing.
        try { _sheet = await Payroll.PreviewTerminationAsync(Employee.Id, Request()); }
        catch (ApiException ex) { _error = ex.Message; _sheet = null; }
        finally { _busy = false; }
    }

    private async Task ApproveAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            var sheet = await Payroll.ApproveTerminationAsync(Employee.Id, Request());
            // The dialog closes only on success; on an ApiException it stays open with the
            // message.
            MudDialog.Close(DialogResult.Ok(sheet));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
