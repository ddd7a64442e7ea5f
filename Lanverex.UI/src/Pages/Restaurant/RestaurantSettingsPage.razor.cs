/*
 * Loads a restaurant's operating settings from two API clients into one editable form, and writes
 * them back when saved. On initialization, the retail settings and then the waiter settings are
 * fetched in sequence and merged into a Form, which is stored only after both calls succeed.
 * SaveAsync checks the kitchen timing thresholds, re-reads the current retail settings and sends
 * the retail record before the waiter record. API failures on either path are shown through the
 * snackbar instead of being thrown.
 */
namespace Lanverex.UI.Pages.Restaurant;

using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

/// <summary>
/// Ajustes operativos del giro restaurante: ventas de mostrador, propina sugerida,
/// reparto de meseros y tiempos de la cocina.
/// </summary>
[RequirePermission("settings.manage")]
public partial class RestaurantSettingsPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IWaitersClient Waiters { get; set; } = default!;
    [Inject] private IPosExtrasClient Extras { get; set; } = default!;

    /// <summary>Cómo le llegan los pedidos a la cocina; viene en
    /// <see cref="RetailSettingsDto.KitchenOutput"/>.</summary>
    private static readonly (KitchenOutputKind Value, string Icon, string Title, string Hint)[] Outputs =
    [
        (KitchenOutputKind.Printed,
            "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 8H5c-1.66 0-3 1.34-3 3v4c0 1.1.9 2 2 2h2v2c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2v-2h2c1.1 0 2-.9 2-2v-4c0-1.66-1.34-3-3-3zm-4 11H9c-.55 0-1-.45-1-1v-4h8v4c0 .55-.45 1-1 1zm4-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-2-9H7c-.55 0-1 .45-1 1v2c0 .55.45 1 1 1h10c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1z\"/>",
            "Solo impresos",
            "Sale la comanda en la impresora de cada estación"),
        (KitchenOutputKind.Screen,
            "<path d=\"M21 3H3c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h5v1c0 .55.45 1 1 1h6c.55 0 1-.45 1-1v-1h5c1.1 0 1.99-.9 1.99-2L23 5c0-1.1-.9-2-2-2zm-1 14H4c-.55 0-1-.45-1-1V6c0-.55.45-1 1-1h16c.55 0 1 .45 1 1v10c0 .55-.45 1-1 1z\"/>",
            "Solo pantalla",
            "Los pedidos se ven en la pantalla de cocina, sin imprimir"),
        (KitchenOutputKind.Both,
            "<path d=\"M3 7c0-.55.45-1 1-1h16c.55 0 1-.45 1-1s-.45-1-1-1H3c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h3c.55 0 1-.45 1-1s-.45-1-1-1H4c-.55 0-1-.45-1-1V7zm9 5h-2c-.55 0-1 .45-1 1v.78c-.61.55-1 1.33-1 2.22 0 .89.39 1.67 1 2.22V19c0 .55.45 1 1 1h2c.55 0 1-.45 1-1v-.78c.61-.55 1-1.34 1-2.22s-.39-1.67-1-2.22V13c0-.55-.45-1-1-1zm-1 5.5c-.83 0-1.5-.67-1.5-1.5s.67-1.5 1.5-1.5 1.5.67 1.5 1.5-.67 1.5-1.5 1.5zM22 8h-6c-.5 0-1 .5-1 1v10c0 .5.5 1 1 1h6c.5 0 1-.5 1-1V9c0-.5-.5-1-1-1zm-1 10h-4v-8h4v8z\"/>",
            "Impresos y pantalla",
            "Sale la comanda y también se ve en la pantalla")
    ];

    /// <summary>
    /// A flat editable copy of fields taken from two separate DTOs; every property is assigned from
    /// fetched values when the form is built, so the initializer defaults are replaced before any
    /// save.
    /// </summary>
    private sealed class Form
    {
        public bool CounterSales { get; set; }
        public bool AskGuests { get; set; }
        public decimal TipPercent { get; set; }
        public int WarnMinutes { get; set; } = 15;
        public int LateMinutes { get; set; } = 25;
        public KitchenOutputKind Output { get; set; } = KitchenOutputKind.Both;
        public bool SendOnBill { get; set; }
        public WaiterModeKind WaiterMode { get; set; }
        public TipSplitKind TipSplit { get; set; }
        public decimal KitchenTipPercent { get; set; }
    }

    /// <summary>
    /// Null until both loads succeed; SaveAsync returns without doing anything while it is null.
    /// </summary>
    private Form? _f;
    /// <summary>
    /// True only while SaveAsync is awaiting its API calls; the finally block resets it even when a
    /// call fails.
    /// </summary>
    private bool _busy;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var r = await Extras.GetRetailSettingsAsync();
            var f = new Form
            {
                CounterSales = r.CounterSalesEnabled,
                AskGuests = r.AskGuests,
                TipPercent = r.SuggestedTipPercent,
                WarnMinutes = r.KitchenWarnMinutes,
                LateMinutes = r.KitchenLateMinutes,
                Output = r.KitchenOutput,
                SendOnBill = r.KitchenSendOnBill
            };
            // If this call throws, `_f` also stays null, so default waiter values are never saved.
            var w = await Waiters.GetWaiterSettingsAsync();
            f.WaiterMode = w.Mode;
            f.TipSplit = w.TipSplit;
            f.KitchenTipPercent = w.KitchenTipPercent;
            _f = f;
        }
        catch (ApiException ex)
        {
            // The form is left unset, so the page has no loaded values and saving stays disabled
            // in code.
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    private async Task SaveAsync()
    {
        if (_f is null) return;
        // The red threshold must be strictly above the yellow one: warn 15 with late 15 is
        // rejected, while warn 15 with late 25 is accepted. When rejected, nothing is sent.
        if (_f.LateMinutes <= _f.WarnMinutes)
        {
            Snackbar.Add("Los minutos para ponerse roja deben ser más que los de amarilla.", Severity.Warning);
            return;
        }
        _busy = true;
        try
        {
            // The retail record is fetched again at save time, so properties the form does not
            // edit keep their current server values in the `with` copy below.
            var r = await Extras.GetRetailSettingsAsync();
            var updated = r with
            {
                CounterSalesEnabled = _f.CounterSales,
                AskGuests = _f.AskGuests,
                SuggestedTipPercent = _f.TipPercent,
                KitchenWarnMinutes = _f.WarnMinutes,
                KitchenLateMinutes = _f.LateMinutes,
                KitchenOutput = _f.Output,
                KitchenSendOnBill = _f.SendOnBill
            };
            await Extras.SaveRetailSettingsAsync(updated);
            // The two saves run one after the other, not as a unit. If this call throws, the
            // retail changes above are already stored, while the snackbar shows the error.
            await Waiters.SaveWaiterSettingsAsync(new WaiterSettingsDto(_f.WaiterMode, _f.TipSplit, _f.KitchenTipPercent));
            Snackbar.Add("Ajustes guardados.", Severity.Success);
        }
        catch (ApiException ex)
        {
            // Save errors are shown as warnings, and _f is kept, so the user's edits remain for
            // another attempt.
            Snackbar.Add(ex.Message, Severity.Warning);
        }
        finally
        {
            _busy = false;
        }
    }
}
