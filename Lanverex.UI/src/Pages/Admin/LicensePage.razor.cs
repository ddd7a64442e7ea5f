/*
 * Shows the license status, opens LicenseActivationDialog to activate a key, syncs the status, and
 * downloads the certificate as a PDF. Each new status is stored in _status and passed to
 * LicenseNotifier.Notify, so listeners there receive the same status this page shows.
 */
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// La licencia de este equipo: su estado, plan y módulos, la activación de una
/// clave (<see cref="LicenseActivationDialog"/>) y la sincronización con el panel.
/// </summary>
[RequirePermission("settings.manage")]
[Route("/admin/licencia")]
public partial class LicensePage
{
    [Inject] private ILicenseClient Licenses { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private BrowserFiles Files { get; set; } = default!;
    [Inject] private LicenseNotifier Notifier { get; set; } = default!;

    private LicenseStatusDto? _status;
    private bool _busy;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        try { _status = await Licenses.GetLicenseAsync(); }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task ActivateAsync()
    {
        var dialog = await Dialogs.ShowAsync<LicenseActivationDialog>("Activar licencia",
            new DialogParameters<LicenseActivationDialog> { { x => x.Current, _status } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        // Only a non-cancelled result carrying a LicenseStatusDto updates the page. The assignment
        // runs first, and Notify receives the new status.
        if ((await dialog.Result) is { Canceled: false, Data: LicenseStatusDto status }) Notifier.Notify(_status = status);
    }

    private async Task SyncAsync()
    {
        _busy = true;
        _error = null;
        // Same order as activation: store the synced status, then notify with it. A failure leaves
        // both the old status and the notifier untouched.
        try { Notifier.Notify(_status = await Licenses.SyncLicenseAsync()); }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task CertificateAsync()
    {
        // The certificate bytes are handed to the browser as a download named licencia.pdf.
        try { await Files.DownloadAsync(await Licenses.GetLicenseCertificateAsync(), "licencia.pdf", "application/pdf"); }
        catch (ApiException ex) { _error = ex.Message; }
    }
}
