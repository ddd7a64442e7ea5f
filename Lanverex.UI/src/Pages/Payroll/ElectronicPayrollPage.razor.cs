/*
 * Shows the electronic payroll documents for one year and month and lets the user generate them,
 * retry one, send an adjustment note or download its XML. On start it loads the status and then
 * the month's documents. Each action calls the payroll client and then refreshes the table. Any
 * ApiException becomes an error snackbar instead of breaking the page. The _loading and _busy
 * flags mark a table load and a generation run in progress.
 */
using Lanverex.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Payroll;

[RequirePermission(Permissions.PayrollRun)]
[Route("/nomina/electronica")]
public partial class ElectronicPayrollPage : ComponentBase
{
    [Inject]
    private ClientSession Session { get; set; } = default!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private IDialogService Dialogs { get; set; } = default!;

    [Inject]
    private BrowserFiles Files { get; set; } = default!;

    [Inject]
    private IPayrollClient Payroll { get; set; } = default!;

    // The DIAN is sent the period that ended, not the one in progress.
    private int _year = DateTime.Today.Month == 1 ? DateTime.Today.Year - 1 : DateTime.Today.Year;
    /// <summary>
    /// The month steps back the same way as the year: March gives 2, and January gives 12.
    /// </summary>
    private int _month = DateTime.Today.Month == 1 ? 12 : DateTime.Today.Month - 1;
    private PayrollElectronicStatusDto? _status;
    private IReadOnlyList<PayrollElectronicDocDto> _docs = [];
    private bool _loading = true;
    private bool _busy;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            _status = await Payroll.GetPayrollElectronicStatusAsync();
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }

        // The table is only read; keep the page reachable even if the status
        // lookup failed (the send button then stays hidden).
        await LoadDocsAsync();
    }

    private async Task LoadDocsAsync()
    {
        _loading = true;
        try
        {
            // If this call fails, _docs keeps its previous list rather than being emptied.
            _docs = await Payroll.GetPayrollElectronicDocsAsync(_year, _month);
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            // Cleared in finally so the loading state ends even after an error.
            _loading = false;
        }
    }

    private async Task GenerateAsync()
    {
        _busy = true;
        try
        {
            // Generation returns the month's documents, so the table is replaced directly without
            // a reload.
            _docs = await Payroll.GeneratePayrollElectronicAsync(new PayrollMonthRequest(_year, _month));
            // Only accepted documents are counted: if 3 of 5 are accepted, the message shows 3.
            Snackbar.Add($"{_docs.Count(d => d.Status == EDocStatus.Accepted)} documento(s) aceptado(s).", Severity.Success);
            _status = await Payroll.GetPayrollElectronicStatusAsync();
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
            // After a failed run, reload so the table shows what the server now holds.
            await LoadDocsAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task RetryAsync(PayrollElectronicDocDto d)
    {
        try
        {
            // Unlike generation, a retry sets no busy flag, and the table is reloaded afterwards.
            await Payroll.RetryPayrollElectronicAsync(d.Id);
            await LoadDocsAsync();
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    private async Task AdjustAsync(PayrollElectronicDocDto d, PayrollAdjustment type)
    {
        // Any adjustment type other than Replace gets the elimination wording.
        var reemplaza = type == PayrollAdjustment.Replace;
        var msg = reemplaza
            ? $"Se envía una nota de ajuste que reemplaza {d.Number} con lo que hoy está liquidado a {d.Employee} en el mes."
            : $"Se envía una nota de ajuste que elimina {d.Number}. Úsela solo si a {d.Employee} no se le debió reportar nómina ese mes.";
        // Only an explicit true sends the note; a cancelled or dismissed dialog returns here.
        if (await Dialogs.ConfirmAsync("Nota de ajuste", msg, yesText: "Enviar") != true)
            return;
        try
        {
            var nota = await Payroll.AdjustPayrollElectronicAsync(d.Id, new PayrollAdjustRequest(type));
            // A note that is not accepted is shown as a warning together with its last error.
            Snackbar.Add(nota.Status == EDocStatus.Accepted
                ? $"Nota {nota.Number} aceptada."
                : $"Nota {nota.Number}: {nota.LastError}",
                nota.Status == EDocStatus.Accepted ? Severity.Success : Severity.Warning);
            await LoadDocsAsync();
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    private async Task XmlAsync(PayrollElectronicDocDto d)
    {
        try
        {
            // The XML arrives as raw bytes and is saved under the document number.
            var bytes = await Payroll.GetPayrollElectronicXmlAsync(d.Id);
            await Files.DownloadAsync(bytes, $"{d.Number}.xml", "application/xml");
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }
}
