/*
 * Dialog that pays the given lines of a payroll run. On init it keeps only registers with an open
 * session and preselects the register the terminal resolves to. PayAsync sends the line ids, an
 * optional method override, register and reference, then closes with the returned payments. API
 * errors stay in _error and leave the dialog open.
 */
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Payroll;

public partial class PayPayrollDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private TerminalRegister Terminal { get; set; } = null!;
    [Inject] private IStoreClient Stores { get; set; } = null!;
    [Inject] private IPayrollClient Payroll { get; set; } = null!;

    [Parameter, EditorRequired] public Guid RunId { get; set; }
    [Parameter, EditorRequired] public IReadOnlyList<PayrollLineDto> Lines { get; set; } = Array.Empty<PayrollLineDto>();

    private EmployeePayMethod? _method;
    private List<RegisterAdminDto> _registers = [];
    private Guid? _register;
    private string? _reference;
    private string? _error;
    private bool _busy;

    /// <summary>
    /// A chosen _method overrides every line's own PayMethod; null keeps each line's method, so the
    /// totals split per line.
    /// </summary>
    private EmployeePayMethod MethodOf(PayrollLineDto l) => _method ?? l.PayMethod;
    private decimal CashTotal => Lines.Where(l => MethodOf(l) == EmployeePayMethod.Cash).Sum(l => l.Net);
    private decimal TransferTotal => Lines.Where(l => MethodOf(l) == EmployeePayMethod.Transfer).Sum(l => l.Net);

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var all = await Stores.GetRegistersAsync();
            _registers = [.. all.Where(r => r.HasOpenSession)];
            _register = await Terminal.ResolveAsync();
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task PayAsync()
    {
        // _busy is cleared in finally, so the dialog unlocks after success or failure alike.
        _busy = true; _error = null;
        try
        {
            // Every line must carry a LineId; a null one throws before any request is sent.
            var ids = Lines.Select(l => l.LineId!.Value).ToList();
            // The register is sent only when some net pay is cash; with all lines by transfer
            // CashTotal is 0 and the register is null.
            var payments = await Payroll.PayPayrollAsync(RunId, new PayPayrollRequest(ids, _method,
                CashTotal > 0 ? _register : null, _reference));
            MudDialog.Close(DialogResult.Ok(payments));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
