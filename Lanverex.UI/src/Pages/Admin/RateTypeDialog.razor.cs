/*
 * Code-behind for a dialog that creates or edits an exchange-rate type. OnInitialized fills the
 * private fields from RateType, or picks a default currency for a new one. SaveAsync sends those
 * fields to the client and closes the dialog with the saved DTO, or keeps it open showing the API
 * error.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Admin;

/// <summary>Diálogo de alta/edición de un <see cref="ExchangeRateTypeDto"/>
/// (<c>RateType == null</c> → nuevo). Al guardar cierra OK.</summary>
public partial class RateTypeDialog
{
    private string? _code;
    private string? _name;
    private string? _currency;
    private ExchangeRateSourceKind _source = ExchangeRateSourceKind.Manual;
    private bool _official, _active = true;
    private string? _error;
    private bool _busy;

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public ExchangeRateTypeDto? RateType { get; set; }
    [Parameter] public IReadOnlyList<CurrencyDto> Currencies { get; set; } = Array.Empty<CurrencyDto>();
    [Inject] private ICurrenciesClient Client { get; set; } = null!;

    protected override void OnInitialized()
    {
        if (RateType is null)
        {
            // Nuevo: por defecto la moneda de referencia y origen manual.
            _currency = Currencies.FirstOrDefault(c => c.IsReference)?.Code ?? Currencies.FirstOrDefault()?.Code;
            return;
        }
        _code = RateType.Code;
        _name = RateType.Name;
        _currency = RateType.CurrencyCode;
        _source = RateType.Source;
        _official = RateType.IsOfficial;
        _active = RateType.IsActive;
    }

    private async Task SaveAsync()
    {
        // Clears the previous error so a retry doesn't keep showing a stale message.
        _busy = true; _error = null;
        // Only ApiException is caught; other exceptions propagate, but finally still resets _busy.
        try
        {
            // Null fields are sent as empty strings.
            var req = new SaveExchangeRateTypeRequest(_code ?? "", _name ?? "", _currency ?? "", _source, _official, _active);
            // A null Id (new dialog) asks the client to create rather than update.
            var saved = await Client.SaveRateTypeAsync(RateType?.Id, req);
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
