/*
 * Shows one cash session's report in a dialog and prints it on request: the POS client fetches the
 * session's print document, the document printer prints it with automatic set to false, and a
 * snackbar shows the result.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Reports;

/// <summary>Informe de una sesión de caja.</summary>
public partial class SessionReportDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    [Parameter, EditorRequired] public CashReportDto Report { get; set; } = default!;

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IPosDevices Devices { get; set; } = default!;
    [Inject] private IPosClient Pos { get; set; } = default!;
    [Inject] private Lanverex.UI.Shared.DocumentPrinter Printer { get; set; } = default!;

    // Imprime el informe de caja de la sesión.
    private async Task PrintAsync()
    {
        try
        {
            var document = await Pos.GetCashReportPrintAsync(Report.Session.Id);
            var res = await Printer.PrintAsync(document, automatic: false);
            // A failed print shows as a warning; only an ApiException from either call shows as an
            // error.
            Snackbar.Add(res.Message, res.Success ? Severity.Success : Severity.Warning);
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }
}
