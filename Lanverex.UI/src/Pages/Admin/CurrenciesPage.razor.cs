/*
 * Edits the business's currency settings and opens dialogs for currencies, rate types, setting a
 * rate and its history. The server's overview is kept in _data for display, and its Settings are
 * copied into a mutable Settings object that the form edits. Loaded replaces both together on the
 * first load, after every save and after any dialog closed without cancel. API failures only set
 * _error.
 */
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Monedas y tasas: la moneda legal y la de referencia, las monedas que se
/// aceptan y las tasas de cambio con su valor vigente, su historial y las
/// propuestas automáticas por aplicar.
/// </summary>
[RequirePermission("settings.manage")]
[Route("/admin/monedas")]
public partial class CurrenciesPage
{
    /// <summary>Una tasa con al menos dos decimales y hasta ocho, sin ceros de más.</summary>
    public static string Rate(decimal value) => value.ToString("#,0.00######", CountryFormat.Culture);

    /// <summary>
    /// Any value other than Bcv and Market reads "Manual".
    /// </summary>
    public static string SourceText(ExchangeRateSourceKind source) => source switch
    {
        ExchangeRateSourceKind.Bcv => "Banco Central",
        ExchangeRateSourceKind.Market => "Mercado",
        _ => "Manual",
    };

    [Inject] private ICurrenciesClient Currencies { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    /// <summary>
    /// Form-bound copy of the loaded settings. SaveSettingsAsync passes these properties by
    /// position to CurrencySettingsDto, so a new setting must be added here, in Loaded and in that
    /// call.
    /// </summary>
    private sealed class Settings
    {
        public string LegalCurrency { get; set; } = "";
        public string ReferenceCurrency { get; set; } = "";
        public Guid? PriceRateTypeId { get; set; }
        public bool RequireCurrentRate { get; set; }
        public decimal IgtfPercent { get; set; }
        public int RateCheckHours { get; set; }
        public bool AutoApplyRates { get; set; }
    }

    private CurrenciesOverviewDto? _data;
    private Settings? _s;
    private bool _busy;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        try { Loaded(await Currencies.GetCurrenciesAsync()); }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Overwrites the form copy, so unsaved edits are lost whenever a dialog closes without cancel
    /// and triggers a reload.
    /// </summary>
    private void Loaded(CurrenciesOverviewDto data)
    {
        _data = data;
        var s = data.Settings;
        _s = new Settings
        {
            LegalCurrency = s.LegalCurrency, ReferenceCurrency = s.ReferenceCurrency, PriceRateTypeId = s.PriceRateTypeId,
            RequireCurrentRate = s.RequireCurrentRate, IgtfPercent = s.IgtfPercent, RateCheckHours = s.RateCheckHours,
            AutoApplyRates = s.AutoApplyRates,
        };
    }

    private async Task ReloadAsync()
    {
        try { Loaded(await Currencies.GetCurrenciesAsync()); }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task SaveSettingsAsync()
    {
        // There is nothing to save before the first successful load.
        if (_s is null) return;
        _busy = true; _error = null;
        try
        {
            // The response replaces the form, so the form shows what the server returned; on
            // ApiException the edits stay on screen beside the error.
            Loaded(await Currencies.SaveCurrencySettingsAsync(new CurrencySettingsDto(
                _s.LegalCurrency, _s.ReferenceCurrency, _s.PriceRateTypeId, _s.RequireCurrentRate, _s.IgtfPercent,
                _s.RateCheckHours, _s.AutoApplyRates)));
            Snackbar.Add("Monedas guardadas.", Severity.Success);
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task EditCurrencyAsync(CurrencyDto? currency)
    {
        var dialog = await Dialogs.ShowAsync<CurrencyDialog>(currency is null ? "Nueva moneda" : currency.Name,
            new DialogParameters<CurrencyDialog> { { x => x.Currency, currency } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        if ((await dialog.Result) is { Canceled: false }) await ReloadAsync();
    }

    private async Task EditRateTypeAsync(ExchangeRateTypeDto? rateType)
    {
        // RateTypeDialog receives the loaded currency list, which is empty when the overview
        // failed to load.
        var dialog = await Dialogs.ShowAsync<RateTypeDialog>(rateType is null ? "Nueva tasa" : rateType.Name,
            new DialogParameters<RateTypeDialog> { { x => x.RateType, rateType }, { x => x.Currencies, _data?.Currencies ?? [] } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        if ((await dialog.Result) is { Canceled: false }) await ReloadAsync();
    }

    private async Task SetRateAsync(ExchangeRateTypeDto rateType)
    {
        var dialog = await Dialogs.ShowAsync<SetRateDialog>(rateType.Name,
            new DialogParameters<SetRateDialog> { { x => x.RateType, rateType }, { x => x.LegalCurrency, _s?.LegalCurrency ?? "" } },
            new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
        if ((await dialog.Result) is { Canceled: false }) await ReloadAsync();
    }

    /// <summary>
    /// The dialog is read-only here: its result is not awaited and nothing is reloaded afterward.
    /// </summary>
    private Task HistoryAsync(ExchangeRateTypeDto rateType) => Dialogs.ShowAsync<RateHistoryDialog>(rateType.Name,
        new DialogParameters<RateHistoryDialog> { { x => x.RateType, rateType } },
        new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
}
