/*
 * Lists stock shortages, all or only pending ones, and opens ResolveShortageDialog for one. A
 * dialog closed without cancelling reloads the list, as does switching the pending-only filter.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>Los faltantes de existencias; cada pendiente se cierra en <see cref="ResolveShortageDialog"/>.</summary>
[RequirePermission("inventory.view", "inventory.counts", "inventory.manage")]
[Route("/inventario/faltantes")]
public partial class Shortages
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private IInventoryAdvancedClient Inventory { get; set; } = default!;

    private IReadOnlyList<ShortageDto> _rows = [];
    /// <summary>
    /// Starts by showing only pending shortages.
    /// </summary>
    private bool _pendingOnly = true;
    private bool _loading;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _loading = true;
        // The server does the filtering; the page passes only the switch.
        try { _rows = await Inventory.GetShortagesAsync(_pendingOnly); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _loading = false; }
    }

    /// <summary>
    /// Stores the switch and reloads immediately.
    /// </summary>
    private Task PendingChanged(bool v) { _pendingOnly = v; return LoadAsync(); }

    private async Task ResolveAsync(ShortageDto shortage)
    {
        var dialog = await Dialogs.ShowAsync<ResolveShortageDialog>($"Faltante de {shortage.Name}",
            new DialogParameters<ResolveShortageDialog> { { x => x.Shortage, shortage } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        // Reloads only when the dialog was not cancelled.
        if ((await dialog.Result) is { Canceled: false }) await LoadAsync();
    }
}
