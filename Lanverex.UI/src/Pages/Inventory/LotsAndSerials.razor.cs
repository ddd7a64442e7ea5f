/*
 * Blazor page code that lists inventory lots and serials from the inventory client, filters lots
 * to expiring ones, searches serials by typed text, and opens a trace-history dialog for a chosen
 * row. Each load sets its own loading flag, replaces its list and shows API errors in an error
 * snackbar, keeping the old list if the call fails.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

[RequirePermission("inventory.view")]
public partial class LotsAndSerials : ComponentBase
{
    /// <summary>
    /// Shared by both history dialogs, so lot and serial history open with the same size and close
    /// button.
    /// </summary>
    private static readonly DialogOptions HistoryOptions = new()
    {
        MaxWidth = MaxWidth.Large,
        FullWidth = true,
        CloseButton = true,
    };

    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IInventoryAdvancedClient Inventory { get; set; } = null!;

    private IReadOnlyList<LotDto> _lots = [];
    private IReadOnlyList<SerialDto> _serials = [];
    private bool _onlyExpiring = true;
    /// <summary>
    /// Both flags start true so the page shows loading before the first fetch finishes.
    /// </summary>
    private bool _loadingLots = true;
    private bool _loadingSerials = true;
    private string? _serial;

    protected override async Task OnInitializedAsync()
    {
        // Calls run one after the other, so lots load only after the serial search completes.
        await SearchSerialsAsync();
        await LoadLotsAsync();
    }

    private async Task LoadLotsAsync()
    {
        _loadingLots = true;
        try
        {
            _lots = await Inventory.GetLotsAsync(null, _onlyExpiring);
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            // Runs in finally so the flag clears even when another exception type escapes.
            _loadingLots = false;
        }
    }

    private Task ExpiringChanged(bool v)
    {
        _onlyExpiring = v;
        return LoadLotsAsync();
    }

    /// <summary>
    /// Only Enter starts a search; any other key does nothing.
    /// </summary>
    private Task OnSerialKey(KeyboardEventArgs e) =>
        e.Key == "Enter" ? SearchSerialsAsync() : Task.CompletedTask;

    private async Task SearchSerialsAsync()
    {
        _loadingSerials = true;
        try
        {
            // Blank or whitespace-only text, such as "  ", is sent as null.
            _serials = await Inventory.FindSerialsAsync(
                string.IsNullOrWhiteSpace(_serial) ? null : _serial, null);
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _loadingSerials = false;
        }
    }

    private async Task SerialHistoryAsync(SerialDto? s)
    {
        if (s is null)
            return;

        await Dialogs.ShowAsync<TraceHistoryDialog>($"Historia de la serie {s.Serial}",
            new DialogParameters<TraceHistoryDialog> { { x => x.SerialId, s.Id } }, HistoryOptions);
    }

    private async Task LotHistoryAsync(LotDto? l)
    {
        if (l is null)
            return;

        await Dialogs.ShowAsync<TraceHistoryDialog>($"Historia del lote {l.Number}",
            new DialogParameters<TraceHistoryDialog> { { x => x.LotId, l.Id } }, HistoryOptions);
    }

    /// <summary>
    /// The default arm covers every state not listed above.
    /// </summary>
    private static string SerialLabel(SerialDto s) => s.Status switch
    {
        SerialState.InStock => "En " + s.Warehouse,
        SerialState.Sold => "Vendida",
        SerialState.Returned => "Devuelta (" + s.Warehouse + ")",
        SerialState.InTransit => "En traslado",
        _ => "Dada de baja",
    };
}
