/*
 * Loads the electronic-invoicing settings into an editable form, then the provider status, the
 * numbering ranges and the registers. From there the user saves the settings, tests the
 * connection, switches each register's default, and edits or imports ranges through dialogs.
 * OnInitializedAsync fills _f before it calls LoadAsync. Every action that changes server data
 * ends by reloading, so the page shows what the server stored. API failures are caught as
 * ApiException and shown through _error. Save and test also raise _busy while they run.
 */
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Facturación electrónica: con qué proveedor y en qué ambiente se emite, y los
/// rangos de numeración que autorizó la DIAN (a mano o traídos del proveedor).
/// </summary>
[RequirePermission("einvoice.manage")]
[Route("/admin/facturacion-electronica")]
public partial class EInvoicePage
{
    /// <summary>Los documentos que llevan rango de numeración propio.</summary>
    public static readonly IReadOnlyList<EDocKind> RangeKinds =
        [EDocKind.PosEquivalent, EDocKind.Invoice, EDocKind.PosAdjustmentNote, EDocKind.CreditNote];

    /// <summary>
    /// Maps each range kind to its label. Any other value falls back to the enum's name, so an
    /// unlisted kind still shows text.
    /// </summary>
    public static string KindLabel(EDocKind kind) => kind switch
    {
        EDocKind.PosEquivalent => "POS electrónico",
        EDocKind.Invoice => "Factura electrónica",
        EDocKind.PosAdjustmentNote => "Nota de ajuste POS",
        EDocKind.CreditNote => "Nota crédito",
        _ => kind.ToString(),
    };

    [Inject] private IEInvoiceClient EInvoice { get; set; } = default!;
    [Inject] private IStoreClient Stores { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    /// <summary>
    /// Editable copy of the settings. Secret starts empty on load, because the settings only report
    /// whether one exists (HasSecret), and it is emptied again after each save.
    /// </summary>
    private sealed class Form
    {
        public EProvider Provider { get; set; }
        public EEnvironment Environment { get; set; }
        public string? Username { get; set; }
        public string? Secret { get; set; }
        public string? ProviderKey { get; set; }
        public string? Endpoint { get; set; }
        public bool AutoEmail { get; set; }
        public bool OnlyElectronic { get; set; }
        public EEmailSender EmailSender { get; set; }
    }

    /// <summary>Null while loading, or if loading failed.</summary>
    private Form? _f;
    /// <summary>
    /// Whether a secret is already stored, taken from the server on load and after each save. It
    /// lets the view say a password exists without ever holding it.
    /// </summary>
    private bool _hasSecret;
    private EInvoiceStatusDto? _status;
    private IReadOnlyList<NumberingRangeDto> _ranges = [];
    private IReadOnlyList<RegisterAdminDto> _registers = [];
    /// <summary>
    /// Raised only by save and test; the register and range actions leave it alone.
    /// </summary>
    private bool _busy;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // If this throws, _f stays null and the status, ranges and registers are never loaded.
            var s = await EInvoice.GetSettingsAsync();
            _f = new Form
            {
                Provider = s.Provider, Environment = s.Environment, Username = s.Username, ProviderKey = s.ProviderKey,
                Endpoint = s.Endpoint, AutoEmail = s.AutoEmail, OnlyElectronic = s.OnlyElectronic, EmailSender = s.EmailSender,
            };
            _hasSecret = s.HasSecret;
            await LoadAsync();
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Three calls run one after another and are not caught here. If one fails, the fields before
    /// it hold new data and the ones after keep the old, and the caller's catch shows the error.
    /// </summary>
    private async Task LoadAsync()
    {
        _status = await EInvoice.GetStatusAsync();
        _ranges = await EInvoice.GetRangesAsync();
        _registers = await Stores.GetRegistersAsync();
    }

    /// <summary>La caja que, encendida, empieza cada venta con «Facturar electrónicamente» marcado.</summary>
    private async Task SetRegisterDefaultAsync(RegisterAdminDto register, bool sendToDian)
    {
        _error = null;
        try
        {
            await EInvoice.SetRegisterDefaultAsync(register.Id, sendToDian);
            // Re-reads every register instead of patching the one changed, so the switch shows the
            // value the server kept.
            _registers = await Stores.GetRegistersAsync();
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>Una contraseña en blanco deja la que ya estaba guardada.</summary>
    private async Task SaveAsync()
    {
        // With no loaded settings there is no form to send.
        if (_f is null) return;
        _busy = true; _error = null;
        try
        {
            // Null text fields are sent as empty strings, while a null or empty Secret is sent as
            // null rather than as an empty string.
            var s = await EInvoice.SaveSettingsAsync(new SaveEInvoiceSettingsRequest(
                _f.Provider, _f.Environment, _f.Username ?? "", string.IsNullOrEmpty(_f.Secret) ? null! : _f.Secret, _f.ProviderKey ?? "", _f.Endpoint ?? "",
                _f.AutoEmail, _f.OnlyElectronic, _f.EmailSender));
            _hasSecret = s.HasSecret;
            // Empties the typed password so the next save does not send it again. _hasSecret,
            // taken from the response, still tells whether one is stored.
            _f.Secret = null;
            await LoadAsync();
            Snackbar.Add("Configuración guardada.", Severity.Success);
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task TestAsync()
    {
        _busy = true; _error = null;
        try
        {
            // Takes no form values, so it tests whatever settings the server already holds, not
            // unsaved edits.
            var r = await EInvoice.TestConnectionAsync();
            Snackbar.Add(r.Message, r.Ok ? Severity.Success : Severity.Warning);
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private async Task EditRangeAsync(NumberingRangeDto? range)
    {
        try
        {
            // Fetches the registers fresh for the dialog instead of passing _registers.
            var registers = await Stores.GetRegistersAsync();
            var dialog = await Dialogs.ShowAsync<NumberingRangeDialog>(range is null ? "Nuevo rango" : $"Rango {range.Prefix}",
                new DialogParameters<NumberingRangeDialog> { { x => x.Range, range }, { x => x.Registers, registers } },
                new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
            // Reloads only when the dialog closed without being cancelled.
            if ((await dialog.Result) is { Canceled: false }) await LoadAsync();
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task FromProviderAsync()
    {
        try
        {
            var resolutions = await EInvoice.GetProviderResolutionsAsync();
            var dialog = await Dialogs.ShowAsync<ProviderResolutionsDialog>("Resoluciones del proveedor",
                new DialogParameters<ProviderResolutionsDialog> { { x => x.Resolutions, resolutions } },
                new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });
            // The result is awaited only to wait for the dialog to close; the page reloads whether
            // or not it was cancelled.
            await dialog.Result;
            await LoadAsync();
        }
        catch (ApiException ex) { _error = ex.Message; }
    }
}
