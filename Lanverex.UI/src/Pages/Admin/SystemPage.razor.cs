/*
 * Admin system page that, on initialization, loads the backup location, system health, remote
 * access settings and cloud backup status, each only when the session holds the matching
 * permission. It then lets the user run a local backup, choose primary and secondary backup
 * folders through a folder-picker dialog, upload an encrypted cloud backup, reveal the recovery
 * key, run a restore test, and open the remote access and remote report dialogs. Results are kept
 * in private fields holding the latest server responses. Most actions report an ApiException
 * through the snackbar, and the long-running ones raise a busy flag that a finally block clears.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pages.Reports;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

[Route("/admin/system")]
[RequirePermission("backup.run", "settings.manage")]
public partial class SystemPage : ComponentBase
{
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ClientSession Session { get; set; } = null!;
    [Inject] private IAdminClient Admin { get; set; } = null!;
    [Inject] private ICloudBackupClient Cloud { get; set; } = null!;
    [Inject] private IRemoteAccessClient RemoteAccess { get; set; } = null!;
    [Inject] private IRemoteDashboardClient RemoteDashboard { get; set; } = null!;
    /// <summary>
    /// Stays null unless settings.manage was granted at load or the remote access dialog has been
    /// opened.
    /// </summary>
    private RemoteAccessDto? _remote;

    private bool _busy;
    private bool _cloudBusy;
    private BackupResultDto? _backup;
    private CloudBackupStatusDto? _cloud;
    private string? _recoveryKey;
    /// <summary>
    /// UploadAsync reloads this panel only when the reference is non-null.
    /// </summary>
    private CloudRestorePanel? _restore;
    private SystemHealthDto? _health;
    private bool _testing;

    /// <summary>
    /// Carpeta dentro del disco o del directorio elegido donde Lanverex guarda los respaldos. La fija el
    /// programa y no se le pregunta al cliente: una tienda usa un solo equipo y un solo punto de respaldos.
    /// </summary>
    private const string BackupFolderName = "Respaldos";
    [Inject] private IMonitoringClient Monitoring { get; set; } = null!;

    private async Task RestoreTestAsync()
    {
        _testing = true;
        try
        {
            _health = await Monitoring.RunRestoreTestAsync();
            // A null LastRestoreTest fails the == true check, so a missing test result is reported
            // as a failure.
            Snackbar.Add(_health.LastRestoreTest?.Success == true
                ? "El respaldo se restauró bien en la base de prueba."
                : "La prueba de restauración falló.",
                _health.LastRestoreTest?.Success == true ? Severity.Success : Severity.Error);
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Warning);
        }
        finally
        {
            _testing = false;
        }
    }

    /// <summary>Espacio disponible en formato corto: 423 GB o 812 MB.</summary>
    private static string FreeSpace(long bytes)
        => bytes >= 1024L * 1024 * 1024
            ? $"{bytes / (1024d * 1024 * 1024):0.#} GB"
            : $"{bytes / (1024d * 1024):0} MB";

    private BackupLocationDto? _location;
    private string? _directory;
    private string? _secondary;
    private bool _savingLocation;

    /// <summary>
    /// Abre el buscador de carpetas partiendo de la carpeta principal actual y, si se elige una,
    /// la usa como carpeta principal.
    /// </summary>
    private async Task PickPrimaryAsync()
    {
        // A null result means the dialog was cancelled, so the current primary folder is kept.
        var path = await PickFolderAsync(_directory);
        if (path is not null) _directory = path;
    }

    private async Task PickSecondaryAsync()
    {
        var path = await PickFolderAsync(_secondary);
        if (path is not null) _secondary = path;
    }

    private async Task<string?> PickFolderAsync(string? current)
    {
        // The picker opens at the current folder through its Initial parameter, which may be null.
        var dialog = await Dialogs.ShowAsync<FolderPickerDialog>("Elegir carpeta de respaldos",
            new DialogParameters<FolderPickerDialog> { { x => x.Initial, current } },
            new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });
        var result = await dialog.Result;
        // Returns null when there is no result, when the dialog was cancelled, or when Data is not
        // a string.
        return result is not null && !result.Canceled ? result.Data as string : null;
    }

    private async Task SaveLocationAsync()
    {
        _savingLocation = true;
        try
        {
            _location = await Admin.SaveBackupLocationAsync(new SaveBackupLocationRequest(_directory ?? "", _secondary));
            _directory = _location.Directory;
            _secondary = _location.SecondaryDirectory;
            Snackbar.Add("Ubicación de los respaldos guardada.", Severity.Success);
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Warning);
        }
        finally
        {
            _savingLocation = false;
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // A failed load is swallowed here and leaves _location null, as do the health and remote
        // access loads below.
        if (Session.Has("backup.run"))
        {
            try
            {
                _location = await Admin.GetBackupLocationAsync();
                _directory = _location.Directory;
                _secondary = _location.SecondaryDirectory;
            }
            catch (ApiException) { }
        }
        if (Session.Has("settings.manage"))
        {
            try { _health = await Monitoring.GetHealthAsync(); }
            catch (ApiException) { }
            try { _remote = await RemoteAccess.GetRemoteAccessAsync(); }
            catch (ApiException) { }
        }
        try
        {
            // Cloud status is read regardless of permissions, unlike the two sections above.
            _cloud = await Cloud.GetCloudBackupStatusAsync();
        }
        catch (ApiException ex)
        {
            // On failure, a status is built from the error message with false flags and null
            // fields, so _cloud is never null after initialization.
            _cloud = new CloudBackupStatusDto(false, ex.Message, null, null, false);
        }
    }

    private async Task UploadAsync()
    {
        _cloudBusy = true;
        try
        {
            // The upload call returns the refreshed cloud status, which replaces the old one.
            _cloud = await Cloud.UploadCloudBackupAsync();
            Snackbar.Add("Respaldo cifrado subido a la nube.", Severity.Success);
            // Se recarga la lista del panel de restauración para que muestre el respaldo recién subido.
            if (_restore is not null) await _restore.LoadAsync();
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _cloudBusy = false;
        }
    }

    /// <summary>El interruptor del acceso desde Internet, sobre lo que el servidor tiene ahora.</summary>
    private async Task RemoteAccessAsync()
    {
        try
        {
            // The settings are re-read before the dialog opens, so it starts from the server's
            // current state rather than the value loaded at startup.
            _remote = await RemoteAccess.GetRemoteAccessAsync();
            var r = await (await Dialogs.ShowAsync<RemoteAccessDialog>("Acceso desde Internet",
                new DialogParameters<RemoteAccessDialog> { { x => x.Current, _remote } },
                new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true })).Result;
            // El túnel cambia de estado después de guardar: se vuelve a leer para mostrarlo.
            if (r is { Canceled: false }) _remote = await RemoteAccess.GetRemoteAccessAsync();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
    }

    /// <summary>La cuenta con la que el dueño ve el reporte del negocio a distancia.</summary>
    private async Task RemoteDashboardAsync()
    {
        try
        {
            var current = await RemoteDashboard.GetRemoteDashboardAsync();
            var r = await (await Dialogs.ShowAsync<RemoteDashboardDialog>("Reporte remoto del dueño",
                new DialogParameters<RemoteDashboardDialog> { { x => x.Current, current } },
                new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true })).Result;
            // The disabled case is tested first. Otherwise any saved result would match the
            // general pattern below and report the owner URL instead of the deactivation.
            if (r is { Canceled: false, Data: RemoteDashboardDto { Enabled: false } })
                Snackbar.Add("Reporte remoto desactivado.", Severity.Success);
            else if (r is { Canceled: false, Data: RemoteDashboardDto saved })
                Snackbar.Add(saved.LastError ?? "El dueño ve el reporte en " + saved.OwnerUrl, saved.LastError is null ? Severity.Success : Severity.Warning);
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
    }

    private async Task ShowKeyAsync()
    {
        try
        {
            var key = await Cloud.GetRecoveryKeyAsync();
            // Once fetched, the key stays in _recoveryKey, and nothing in this class clears it.
            _recoveryKey = key.Key;
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    private async Task BackupAsync()
    {
        _busy = true;
        try
        {
            _backup = await Admin.RunBackupAsync();
        }
        catch (ApiException ex)
        {
            _backup = new BackupResultDto(false, null, 0, DateTime.UtcNow, ex.Message);
        }
        finally
        {
            _busy = false;
        }
    }
}
