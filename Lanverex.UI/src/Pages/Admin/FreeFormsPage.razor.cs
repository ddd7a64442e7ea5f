/*
 * Backs an admin page listing control number ranges, where they can be added, edited or restored
 * from deletion. Initialization loads active registers for the edit dialog, then the ranges.
 * Failed calls show an error snackbar, and every dialog that reports a change triggers a fresh
 * range load.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

[RequirePermission("settings.manage")]
public partial class FreeFormsPage
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private IStoreClient Stores { get; set; } = default!;
    [Inject] private IFreeFormClient FreeForms { get; set; } = default!;

    private IReadOnlyList<ControlNumberRangeDto> _ranges = Array.Empty<ControlNumberRangeDto>();
    private IReadOnlyList<RegisterAdminDto> _registers = Array.Empty<RegisterAdminDto>();
    private bool _loading = true;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // If this call fails, the register list stays empty but the ranges still load.
            _registers = (await Stores.GetRegistersAsync()).Where(r => r.IsActive).ToList();
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            _ranges = await FreeForms.GetControlRangesAsync();
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            // Cleared in finally so the page leaves its loading state even on failure, when the
            // previous ranges stay shown.
            _loading = false;
        }
    }

    private async Task EditAsync(ControlNumberRangeDto? range)
    {
        // A null range opens the dialog as a new batch.
        var dialog = await Dialogs.ShowAsync<ControlRangeDialog>(
            range is null ? "Nuevo lote de formas libres" : $"Lote de {range.PrinterName}",
            new DialogParameters<ControlRangeDialog>
            {
                { x => x.Range, range },
                { x => x.Registers, _registers },
            },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        var result = await dialog.Result;
        // A null or canceled result means nothing changed, so no reload.
        if (result != null && !result.Canceled)
        {
            await LoadAsync();
        }
    }

    private async Task ShowDeletedAsync()
    {
        if (await MasterDeletion.ShowDeletedAsync(Dialogs, MasterKind.ControlNumberRange, "Lotes eliminados"))
        {
            await LoadAsync();
        }
    }

    /// <summary>
    /// Pads to at least eight digits, e.g. prefix "A" and 42 give "A00000042".
    /// </summary>
    private static string Num(ControlNumberRangeDto r, long n) => $"{r.Prefix}{n:D8}";
}
