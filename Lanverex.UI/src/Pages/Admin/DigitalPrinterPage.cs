/*
 * Admin page that loads the digital printer settings and the list of digital documents when it
 * opens. It lets the user edit and save those settings, run a connection test, and resend
 * documents that were not issued. Every server call goes through the injected client. An
 * ApiException becomes an error snackbar, except in the test, where it becomes the test message.
 * Save, test and retry set _busy and clear it in finally, whatever the outcome.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

/// <summary>Integración con la imprenta digital autorizada por el SENIAT: credenciales y documentos con número de control.</summary>
[RequirePermission("settings.manage")]
[Route("/admin/imprenta-digital")]
public partial class DigitalPrinterPage
{
    private DigitalPrinterSettingsDto? _settings;
    private DigitalPrinterProviderKind _provider;
    private bool _production;
    private bool _busy;
    private bool _onlyProblems;
    private bool _testOk;
    /// <summary>
    /// _secret is never filled from the server; it only holds a newly typed value, and Show clears
    /// it after each load or save.
    /// </summary>
    private string? _username, _secret, _endpoint, _series, _testMessage;
    private IReadOnlyList<DigitalDocumentDto> _docs = [];
    /// <summary>
    /// Starts true so the document list shows as loading until the first LoadDocsAsync finishes.
    /// </summary>
    private bool _loading = true;

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDigitalPrinterClient Printer { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        // If the settings fail to load, _settings stays null and the fields keep their defaults,
        // but the documents are still loaded afterwards.
        try { Show(await Printer.GetDigitalPrinterSettingsAsync()); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        await LoadDocsAsync();
    }

    private void Show(DigitalPrinterSettingsDto s)
    {
        _settings = s;
        _provider = s.Provider;
        _production = s.Production;
        _username = s.Username;
        _endpoint = s.Endpoint;
        _series = s.Series;
        // Because the secret is cleared here, a later save without retyping it sends null instead
        // of the previously typed value.
        _secret = null;
    }

    private async Task LoadDocsAsync()
    {
        _loading = true;
        // On failure the previous _docs is kept, so the list keeps its old rows rather than going
        // empty.
        try { _docs = await Printer.GetDigitalDocumentsAsync(_onlyProblems); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _loading = false; }
    }

    private async Task OnlyProblemsAsync(bool value)
    {
        // The filter is stored before reloading because LoadDocsAsync reads _onlyProblems to build
        // the request.
        _onlyProblems = value;
        await LoadDocsAsync();
    }

    private async Task SaveAsync()
    {
        _busy = true;
        try
        {
            // Production is sent as false whenever the provider is Simulator, even if the switch
            // was left on, because the simulator only works in test mode. An empty secret is sent
            // as null.
            var s = await Printer.SaveDigitalPrinterSettingsAsync(new SaveDigitalPrinterSettingsRequest(
                _provider,
                // La contraseña solo viaja si se cambió; vacía, el backend conserva la que tiene.
                _provider != DigitalPrinterProviderKind.Simulator && _production,
                _username,
                string.IsNullOrEmpty(_secret) ? null : _secret,
                _endpoint,
                _series));
            // The form is refreshed from the settings the server returns, which also empties the
            // secret field.
            Show(s);
            Snackbar.Add("Imprenta digital guardada.", Severity.Success);
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _busy = false; }
    }

    private async Task TestAsync()
    {
        _busy = true;
        try
        {
            var test = await Printer.TestDigitalPrinterAsync();
            _testOk = test.Ok;
            _testMessage = test.Message;
        }
        catch (ApiException ex)
        {
            // A failed call counts as a failed test, and the exception message is shown in place
            // of the test result message.
            _testOk = false;
            _testMessage = ex.Message;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Reenvía el documento que no llegó a emitirse.
    /// </summary>
    private async Task RetryAsync(DigitalDocumentDto doc)
    {
        _busy = true;
        try
        {
            var result = await Printer.RetryDigitalDocumentAsync(doc.Id);
            // An Issued result shows the control number as a success; otherwise the server's
            // LastError, or a fallback text when it is null, appears as a warning.
            Snackbar.Add(
                result.Status == DigitalDocumentStatusKind.Issued
                    ? $"Emitido con el número de control {result.ControlNumber}."
                    : result.LastError ?? "Sigue sin emitirse.",
                result.Status == DigitalDocumentStatusKind.Issued ? Severity.Success : Severity.Warning);
            // The list is reloaded after each retry, issued or not, so the document's row shows
            // its new status.
            await LoadDocsAsync();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _busy = false; }
    }
}
