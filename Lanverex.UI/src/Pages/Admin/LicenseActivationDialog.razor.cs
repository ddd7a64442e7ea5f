using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Ingreso de una clave de licencia y su activación.
/// </summary>
public partial class LicenseActivationDialog
{
    private string? _key;
    private string? _token;
    private string? _requestCode;
    private string? _error;
    private bool _busy;
    private bool _understood;

    // Pestaña activa: Con Internet (0) o Sin Internet (1).
    private int _tab;

    [CascadingParameter]
    private IMudDialogInstance? MudDialog { get; set; }

    [Parameter]
    public LicenseStatusDto? Current { get; set; }

    // Activar otra licencia en un equipo con licencia vigente la reemplaza.
    private bool _confirmReplace => Current is { Mode: "Licensed", CanSell: true };

    /// <summary>
    /// Runs one request with the inputs and buttons disabled. A non-null result closes the dialog
    /// and returns it; null keeps the dialog open. Only ApiException is shown as an error; other
    /// exceptions propagate.
    /// </summary>
    private async Task RunAsync(Func<Task<LicenseStatusDto?>> action)
    {
        _busy = true;
        _error = null;
        try
        {
            if (await action() is { } result)
                MudDialog?.Close(DialogResult.Ok(result));
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private Task ActivateAsync() =>
        RunAsync(async () =>
            await Licenses.ActivateLicenseAsync(_key!.Trim().ToUpperInvariant()));

    // Activación sin internet, paso 2: consumir el código de respuesta.
    private Task LoadTokenAsync() =>
        RunAsync(async () => await Licenses.LoadLicenseTokenAsync(_token!.Trim()));

    // Activación sin internet, paso 1: generar el código de solicitud de
    // este equipo para enviárselo al soporte.
    private Task RequestCodeAsync() =>
        RunAsync(async () =>
        {
            var code = await Licenses.GetLicenseRequestCodeAsync(_key!);
            _requestCode = code.Code;
            // Returning null keeps the dialog open so the request code can be shown and copied.
            return null;
        });

    private async Task CopyAsync()
    {
        // The Copy button is rendered only once _requestCode is set.
        await JS.InvokeVoidAsync("navigator.clipboard.writeText", _requestCode!);
        Snackbar.Add("Código copiado.", Severity.Info);
    }
}
