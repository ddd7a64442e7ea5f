using Lanverex.Contracts;
using Lanverex.UI.Shared;
using MudBlazor;
using Microsoft.AspNetCore.Components;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Tarjeta de "Datos de ejemplo". Carga (o quita) productos de ejemplo con código
/// EJ- y, en restaurantes, una carta y un salón con mesas para probar la caja.
/// Quitarlos deja inactivos los que ya tienen ventas o pedidos para no dañar el
/// historial.
/// </summary>
public partial class DemoDataCard
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private IDemoDataClient Demo { get; set; } = null!;

    /// <summary>
    /// Null shows the skeleton. If the first fetch fails, it stays null and neither button appears.
    /// </summary>
    private DemoDataDto? _status;
    private bool _busy;

    protected override async Task OnInitializedAsync()
    {
        try { _status = await Demo.GetDemoDataAsync(); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private Task LoadAsync() => RunAsync(async () =>
    {
        // The returned status replaces the old one, which switches the card to its remove view.
        _status = await Demo.LoadDemoDataAsync();
        Snackbar.Add("Datos de ejemplo cargados. Ya puede vender con ellos.", Severity.Success);
    });

    private async Task RemoveAsync()
    {
        var ok = await ConfirmDialogs.ConfirmAsync(Dialogs,
            "Quitar datos de ejemplo",
            "Se borran los productos, categorías y mesas de ejemplo. Los que ya tienen ventas o pedidos quedan inactivos para no dañar el historial.",
            "Quitar");
        // Anything but true cancels.
        if (ok != true) return;

        await RunAsync(async () =>
        {
            _status = await Demo.RemoveDemoDataAsync();
            Snackbar.Add("Datos de ejemplo quitados.", Severity.Success);
        });
    }

    /// <summary>
    /// Sets _busy so both buttons stay disabled during the call, and clears it in finally even when
    /// the call fails. Only ApiException is shown in a snackbar; other exceptions propagate.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        _busy = true;
        try { await action(); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _busy = false; }
    }
}
