using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;
using Lanverex.UI.Sales;

namespace Lanverex.UI.Pages.Sales;

/// <summary>
/// Lista de ventas del propio dispositivo que no entraron: vendidas
/// estando sin conexión y cuyo reenvío se quedó en <c>HELD</c>. Servicio
/// confía y el ticket ya se entregó — esto no es cobro al cliente, es
/// conciliación interna de la caja (N9.B.4).
///
/// <para>
/// Se muestran todas las ventas retenidas que no están resueltas, sin
/// filtrar por estación. Las acciones se gatean por permiso:
/// "Reintentar" con <c>sales.create</c>, "Marcar resuelta" con
/// <c>sales.void</c> y "Marcar revisada" con <c>sales.void</c> o
/// <c>cash.close</c>. El servidor valida igual por su cuenta — nunca se
/// confía en que la UI ocultó el acceso.
/// </para>
/// </summary>
public partial class OfflineHeldDialog
{
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private IOfflineHeldClient Held { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private ClientSession Session { get; set; } = null!;

    /// <summary>
    /// Null while loading shows the progress bar; a failed load sets an empty list so the error
    /// shows instead of a spinner.
    /// </summary>
    private List<OfflineHeldSaleDto>? _rows;
    private string? _error;
    /// <summary>
    /// Disables every row's action buttons while a retry or review is running; the resolve dialog
    /// does not set it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Sent back as the dialog result on close, so the opener knows whether any sale changed and
    /// needs refreshing.
    /// </summary>
    private bool _changed;

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            // Todo lo no resuelto del dispositivo, sin filtrar por
            // estación (N9.B.4): el historial es del registro, no de la
            // caja que capturó la venta — la de otra estación se ve
            // igual que la propia.
            _rows = (await Held.GetOfflineHeldAsync(includeResolved: false))
                .Where(h => h.State != OfflineHeldState.Resolved).ToList();
        }
        catch (ApiException ex) { _rows = []; _error = ex.Message; }
    }

    // Se resume aquí, no hace falta ver cada renglón para reconocer la venta.
    private static string Products(OfflineHeldSaleDto h) =>
        string.Join(", ", h.Lines.Take(4).Select(l => $"{l.Quantity:0.###} x {l.Name}"))
        + (h.Lines.Count > 4 ? $" y {h.Lines.Count - 4} más" : "");

    /// <summary>
    /// A failed retry still reloads, so the list matches the server after the attempt.
    /// </summary>
    private async Task RetryAsync(OfflineHeldSaleDto h)
    {
        _error = null; _busy = true;
        try
        {
            await Held.RetryOfflineHeldAsync(h.Id);
            _changed = true;
            await LoadAsync();
        }
        catch (ApiException ex) { _error = ex.Message; await LoadAsync(); }
        finally { _busy = false; }
    }

    private async Task ReviewedAsync(OfflineHeldSaleDto h)
    {
        _error = null; _busy = true;
        try
        {
            // The note is the row's own "Entró como …", so the resolved row still names the sale it became.
            await Held.ResolveOfflineHeldAsync(h.Id, new ResolveOfflineHeldRequest(h.Resolution));
            _changed = true;
            await LoadAsync();
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task ResolveAsync(OfflineHeldSaleDto h)
    {
        _error = null;
        var dialog = await Dialogs.ShowAsync<ResolveOfflineHeldDialog>(
            "Marcar resuelta la venta " + h.Number,
            new DialogParameters<ResolveOfflineHeldDialog> { { d => d.Sale, h } },
            new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
        var result = await dialog.Result;
        // A cancelled or dismissed dialog leaves both the list and the change flag untouched.
        if (result is not null && !result.Canceled)
        {
            _changed = true;
            await LoadAsync();
        }
    }
}
