using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.Domain;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

public partial class PaymentMethodDialog
{
    private bool _electronic;
    private bool _busy;
    private bool _removeLogo;

    // Sugerido electrónica: desde cuánto de venta empieza a pedirse.
    // Null = cualquier valor.
    private decimal? _electronicFrom;

    // La tasa de cambio de esta moneda con la que se saca el total en ella
    // (null = la oficial), y si el IGTF se cobra al pagar con ella.
    private Guid? _rateTypeId;
    private bool _igtf;

    // Los payload WebP comprimidos en el navegador. Null en el logo = sin
    // cambios / quitar; en el QR sigue igual.
    private MemoryStream? _logo;
    private string? _preview;
    private string? _error;
    private MemoryStream? _qr;
    private string? _qrPreview;
    private bool _removeQr;

    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private BrowserFiles Files { get; set; } = default!;
    [Inject] private ICurrenciesClient Currencies { get; set; } = default!;
    [Inject] private IStoreClient Stores { get; set; } = default!;
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    // El formulario nace del método si se edita, o de cero si se crea uno.
    private string _name = string.Empty;
    private PayMethod _kind = PayMethod.Transfer;
    private int _order = 50;
    private bool _reference = true;
    private bool _active = true;

    // Moneda del medio y las extranjeras que se ofrecen; la legal se muestra
    // aparte. Vacía = la legal.
    private string _currency = string.Empty;
    private string _legal = string.Empty;
    private IReadOnlyList<CurrencyDto> _foreign = [];
    private IReadOnlyList<ExchangeRateTypeDto> _rateTypes = [];

    /// <summary>No nulo = editar; nulo = crear.</summary>
    [Parameter] public PaymentMethodDto? Method { get; set; }

    protected override async Task OnInitializedAsync()
    {
        if (Method is { } m)
        {
            _name = m.Name;
            _kind = m.Kind;
            _order = m.SortOrder;
            _reference = m.RequiresReference;
            _active = m.IsActive;
            _electronic = m.SuggestsElectronic;
            _electronicFrom = m.ElectronicFromAmount;
            _currency = m.Currency ?? string.Empty;
            _rateTypeId = m.RateTypeId;
            _igtf = m.ChargesIgtf;
        }
        try
        {
            var page = await Currencies.GetCurrenciesAsync();
            _legal = page.Settings.LegalCurrency;
            // Keeps an inactive currency if this method already uses it, so editing never drops it
            // from the list. This relies on _currency being filled from Method above, before this
            // line runs. The legal currency is left out because the picker offers it as the empty
            // value.
            _foreign = page.Currencies.Where(c => !c.IsLegal && (c.IsActive || c.Code == _currency))
                .OrderBy(c => c.Code).ToList();
            _rateTypes = page.RateTypes;
        }
        catch (ApiException)
        {
            _foreign = []; // sin monedas extranjeras, solo se ofrece la legal
        }
    }

    private void SetCurrency(string code)
    {
        if (code == _currency) return;
        _currency = code;
        // Rate types are filtered by currency code, so a choice made under the old currency would
        // not be offered under the new one.
        _rateTypeId = null;                      // otra moneda, otras tasas
        // Choosing a foreign currency switches IGTF on, and going back to the legal one switches
        // it off. The user can still turn it off after choosing.
        _igtf = !string.IsNullOrEmpty(code);     // el default se rinde al elegir
    }

    private async Task PickLogoAsync(IBrowserFile? file)
    {
        if (file is null) return;
        _busy = true;
        try
        {
            _logo = await Files.CompressImageAsync(file, 256, 0.9);
            _preview = "data:image/webp;base64," + Convert.ToBase64String(_logo.ToArray());
            // A new pick cancels a pending removal, so saving uploads it instead of deleting.
            _removeLogo = false;
        }
        catch (Exception ex) when (ex is IOException or JSException or InvalidOperationException)
        {
            _error = "No se pudo leer la imagen: " + ex.Message;
        }
        finally { _busy = false; }
    }

    private void RemoveLogo()
    {
        _logo = null;
        _preview = null;
        _removeLogo = true;
    }

    private async Task PickQrAsync(IBrowserFile? file)
    {
        if (file is null) return;
        _busy = true;
        try
        {
            _qr = await Files.CompressImageAsync(file, 720, 0.95);
            _qrPreview = "data:image/webp;base64," + Convert.ToBase64String(_qr.ToArray());
            _removeQr = false;
        }
        catch (Exception ex) when (ex is IOException or JSException or InvalidOperationException)
        {
            _error = "No se pudo leer la imagen: " + ex.Message;
        }
        finally { _busy = false; }
    }

    private void RemoveQr()
    {
        _qr = null;
        _qrPreview = null;
        _removeQr = true;
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            var currency = string.IsNullOrEmpty(_currency) ? null : _currency;
            // Only new cash methods must name a currency, since creation only offers cash in
            // another currency. Existing cash methods may stay in the legal currency.
            if (_kind == PayMethod.Cash && Method is null && currency is null)
            {
                _error = "Elija la moneda de este efectivo.";
                return;
            }

            // The rate type and IGTF are sent only with a foreign currency, and the threshold only
            // while the electronic hint is on, so stale values are never saved.
            var saved = await Stores.SavePaymentMethodAsync(Method?.Id, new SavePaymentMethodRequest(
                _name, _kind, _reference, _order, _active,
                _electronic, _electronic ? _electronicFrom : null,
                currency, currency is null ? null : _rateTypeId,
                currency is not null && _igtf));

            // Images go up only after the save, because a new method has no Id until then.
            if (_logo is not null)
            {
                // Rewinds the stream so the upload sends the whole image however far earlier reads
                // went.
                _logo.Position = 0;
                await Stores.UploadPaymentMethodImageAsync(saved.Id, _logo, "logo.webp");
            }
            else if (_removeLogo && saved.HasImage)
                await Stores.DeletePaymentMethodImageAsync(saved.Id);

            if (_qr is not null)
            {
                _qr.Position = 0;
                await Stores.UploadPaymentMethodQrAsync(saved.Id, _qr, "qr.webp");
            }
            else if (_removeQr && saved.HasQr)
                await Stores.DeletePaymentMethodQrAsync(saved.Id);

            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
