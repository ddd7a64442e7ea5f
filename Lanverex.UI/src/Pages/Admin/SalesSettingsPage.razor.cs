/*
 * Admin page that loads business, tax-party and retail settings plus the license into one editable
 * Form, then writes them back on save. OnInitializedAsync fills _f from four service calls.
 * SaveAsync re-reads each settings record and saves a copy with only the form's fields replaced,
 * so fields the form doesn't carry keep their stored values. The restaurant switch works apart
 * from the form: SetRestaurantAsync applies at once and updates the session's modules. Until
 * loading succeeds _f stays null and saving does nothing.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

/// <summary>Ventas / tiquete / caja. Sin acordeones: secciones siempre visibles en 2 columnas.</summary>
[RequirePermission("settings.manage")]
[Route("/admin/ventas")]
public partial class SalesSettingsPage
{
    [Inject] private ISettingsClient Settings { get; set; } = default!;
    [Inject] private ITaxSettingsClient TaxSettings { get; set; } = default!;
    [Inject] private IPosExtrasClient Extras { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private ILicenseClient LicenseApi { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ICustomerClient Customers { get; set; } = default!;

    /// <summary>
    /// Null until OnInitializedAsync succeeds; if any load call fails it stays null and SaveAsync
    /// returns early.
    /// </summary>
    private Form? _f;
    private bool _busy;
    /// <summary>
    /// Whether the license allows the restaurant, as opposed to _restaurantOn, which is whether it
    /// is currently active.
    /// </summary>
    private bool _restaurantLicensed;
    private bool _restaurantOn;
    private bool _switching;
    /// <summary>
    /// Incremented whenever the requested state was not applied, so the switch is rebuilt from
    /// _restaurantOn instead of keeping the clicked position.
    /// </summary>
    private int _switchKey;

    /// <summary>
    /// True only while the session's module list includes EInvoicing.
    /// </summary>
    private bool EInvoicing => Session.HasModule("EInvoicing");

    /// <summary>Toggle del modo restaurante con efecto inmediato. Confirma antes de apagar — el cajero no debe quedarse
    /// sin ver sus mesas por un clic.</summary>
    private async Task SetRestaurantAsync(bool on)
    {
        // Only switching off asks first; any result other than true, such as cancel or a dismissed
        // dialog, counts as no.
        if (!on &&
            await ConfirmDialogs.ConfirmAsync(Dialogs, "Apagar el restaurante",
                "La caja venderá solo por mostrador y se ocultarán mesas, carta, cocina y meseros en todos los equipos. Lo configurado no se pierde: al encenderlo vuelve como estaba.", "Apagar", null, "Volver") != true)
        {
            _switchKey++;   // Se recrea el switch para que vuelva a mostrar el estado real.
            return;
        }

        _switching = true;
        try
        {
            // The server answers with the resulting module set, which is used below instead of the
            // requested value.
            var status = await Extras.SetRestaurantModeAsync(on);
            Session.SetModules(status.Modules);                    // El menú lateral se acomoda en vivo.
            _restaurantOn = status.Modules.Contains("Restaurant");   // Con lo que dijo la licencia, no con el deseo.
            Snackbar.Add(_restaurantOn ? "Restaurante encendido." : "Restaurante apagado: la caja vende solo por mostrador.", Severity.Success);
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Warning);
            // _restaurantOn is untouched on failure, so rebuilding the switch shows the previous
            // state again.
            _switchKey++;
        }
        finally
        {
            // Cleared on success, cancel-free failure alike so the switch is usable again.
            _switching = false;
        }
    }

    /// <summary>El cliente fijo no es un select: puede haber miles de clientes y se eligen escribiendo. Solo activos
    /// y nunca el consumidor final, que es justo lo que este campo viene a reemplazar.</summary>
    private async Task<IEnumerable<NamedOption>> SearchCustomersAsync(string? text, CancellationToken ct)
    {
        // Blank text becomes null; the request asks for page 0 with 15 items. Filtering happens
        // after paging, so fewer than 15 options can come back even when more matching customers
        // exist.
        var page = await Customers.GetCustomersAsync(string.IsNullOrWhiteSpace(text) ? null : text, 0, 15, ct);
        return page.Items.Where(c => c.IsActive && !c.IsFinalConsumer)
            .Select(c => new NamedOption(c.Id, c.Name + " · " + c.DocumentNumber));
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var b = await Settings.GetBusinessAsync();
            var p = await TaxSettings.GetPartySettingsAsync();
            var r = await Extras.GetRetailSettingsAsync();
            var license = await LicenseApi.GetLicenseAsync();
            // When LicensedModules is null the active Modules list stands in, so licensed then
            // equals currently on.
            _restaurantLicensed = (license.LicensedModules ?? license.Modules).Contains("Restaurant");
            // Active state always comes from Modules, never from LicensedModules.
            _restaurantOn = license.Modules.Contains("Restaurant");
            _f = new Form
            {
                TicketHeader = b.TicketHeader,
                TicketFooter = b.TicketFooter,
                PaperWidthMm = b.PaperWidthMm,
                ShowTaxBreakdown = b.ShowTaxBreakdown,
                MaxHeldSales = b.MaxHeldSales,
                RequireCustomerEmail = p.RequireCustomerEmail,
                RequireCustomerTaxData = p.RequireCustomerTaxData,
                LoyaltyOn = r.LoyaltyEnabled,
                AmountPerPoint = r.LoyaltyAmountPerPoint,
                PointValue = r.LoyaltyPointValue,
                MinRedeem = r.LoyaltyMinRedeem,
                GroupSameProducts = r.GroupSameProducts,
                SellerMode = r.SellerMode,
                PosCustomer = r.PosCustomer,
                DefaultCustomer = r.DefaultCustomerId is { } cid ? new NamedOption(cid, r.DefaultCustomerName ?? "") : null
            };
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task SaveAsync()
    {
        if (_f is null) return;
        // A Fixed customer mode needs a chosen customer; saving is refused before any request is
        // sent.
        if (_f.PosCustomer == PosCustomerKind.Fixed && _f.DefaultCustomer is null)
        {
            Snackbar.Add("Elija el cliente fijo con el que empieza cada venta.", Severity.Warning);
            return;
        }
        _busy = true;
        try
        {
            // Reading the current record first lets the with-expression keep every business field
            // the form doesn't edit.
            var b = await Settings.GetBusinessAsync();
            await Settings.SaveBusinessAsync(b with
            {
                TicketHeader = _f.TicketHeader, TicketFooter = _f.TicketFooter,
                PaperWidthMm = _f.PaperWidthMm, ShowTaxBreakdown = _f.ShowTaxBreakdown,
                MaxHeldSales = _f.MaxHeldSales
            });
            // The three saves run one after another; if a later one fails, the earlier ones remain
            // saved and only the warning is shown.
            var p = await TaxSettings.GetPartySettingsAsync();
            await TaxSettings.SavePartySettingsAsync(p with
            {
                RequireCustomerEmail = _f.RequireCustomerEmail,
                RequireCustomerTaxData = _f.RequireCustomerTaxData
            });
            var r = await Extras.GetRetailSettingsAsync();
            await Extras.SaveRetailSettingsAsync(r with
            {
                LoyaltyEnabled = _f.LoyaltyOn, LoyaltyAmountPerPoint = _f.AmountPerPoint,
                LoyaltyPointValue = _f.PointValue, LoyaltyMinRedeem = _f.MinRedeem,
                GroupSameProducts = _f.GroupSameProducts, SellerMode = _f.SellerMode,
                PosCustomer = _f.PosCustomer,
                DefaultCustomerId = _f.PosCustomer == PosCustomerKind.Fixed ? _f.DefaultCustomer?.Id : null
            });
            Snackbar.Add("Ajustes guardados.", Severity.Success);
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Editable copy of the page's fields; OnInitializedAsync assigns every property, so stored
    /// values replace these initializers.
    /// </summary>
    private sealed class Form
    {
        public string? TicketHeader { get; set; }
        public string? TicketFooter { get; set; }
        public int PaperWidthMm { get; set; } = 80;
        public bool ShowTaxBreakdown { get; set; } = true;
        public int MaxHeldSales { get; set; }
        public bool GroupSameProducts { get; set; } = true;
        public bool RequireCustomerEmail { get; set; }
        public bool RequireCustomerTaxData { get; set; }
        public decimal AmountPerPoint { get; set; } = 1000;
        public decimal PointValue { get; set; } = 10;
        public int MinRedeem { get; set; } = 100;
        public bool LoyaltyOn { get; set; }
        public SellerModeKind SellerMode { get; set; }
        public PosCustomerKind PosCustomer { get; set; }
        public NamedOption? DefaultCustomer { get; set; }
    }
}
