using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// Panel that lists the local backups found on this computer's drives and USBs and restores
/// one of them, with a step that allows a copy taken on another computer (recovery key).
/// </summary>
public partial class FileRestorePanel
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private IBackupRestoreClient Backups { get; set; } = default!;

    /// <summary>Fires once a backup had been restored (the whole app changed).</summary>
    [Parameter] public EventCallback Restored { get; set; }

    private IReadOnlyList<LocalBackupFileDto>? _items;
    private string? _error, _result, _recoveryKey;
    private bool _busy, _loading;

    protected override Task OnInitializedAsync() => LoadAsync();

    public async Task LoadAsync()
    {
        _error = null; _loading = true;
        try { _items = await Backups.GetLocalBackupFilesAsync(); }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _loading = false; }
    }

    private async Task RestoreAsync(LocalBackupFileDto backup)
    {
        // A copy made on another computer needs its recovery key, so this is checked before the
        // confirmation and the user types the key first.
        if (!backup.OpensHere && string.IsNullOrWhiteSpace(_recoveryKey))
        {
            Snackbar.Add("Este respaldo se hizo en otro equipo: escriba la clave de recuperación que se anotó allí.", Severity.Warning);
            return;
        }
        var ok = await ConfirmDialogs.ConfirmAsync(Dialogs, "Restaurar respaldo",
            $"Se reemplazarán todos los datos de este equipo por los del respaldo del {BusinessTime.ToBusinessTime(backup.CreatedUtc):dd/MM/yyyy HH:mm}. Antes se guarda un respaldo de los datos actuales. ¿Continuar?",
            "Restaurar");
        // A dismissed dialog gives null, so only an explicit confirmation goes on.
        if (ok != true) return;

        _busy = true;
        try
        {
            var res = await Backups.RestoreLocalBackupAsync(
                new RestoreLocalBackupRequest(backup.Path, backup.OpensHere ? null : _recoveryKey));
            _result = res.Message;
            // Raised only after the call returns; an ApiException skips it and only shows a
            // snackbar.
            await Restored.InvokeAsync();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _busy = false; }
    }
}
