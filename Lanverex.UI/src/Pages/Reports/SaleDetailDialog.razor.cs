using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.Reporting;
using Lanverex.UI.Pages.Admin;
using Lanverex.UI.Pages.Customers;
using Lanverex.UI.Pages.Sales;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Reports;

/// <summary>Detalle de una venta ya registrada: líneas, impuestos y pagos, con la
/// devolución desde el detalle. Reimprimir pide el PIN del supervisor: es dinero.</summary>
public partial class SaleDetailDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter, EditorRequired] public SaleDto Sale { get; set; } = null!;
    /// <summary>Se dispara tras la devolución para que el listado se recargue solo.</summary>
    [Parameter] public EventCallback<SaleDto> OnChanged { get; set; }
    [Inject] SupervisorPrompt Supervisor { get; set; } = null!;
    [Inject] ICustomerClient Customers { get; set; } = null!;
    [Inject] ClientSession Session { get; set; } = null!;
    [Inject] IDialogService Dialogs { get; set; } = null!;
    [Inject] IEInvoiceClient EInvoice { get; set; } = null!;
    [Inject] ISnackbar Snackbar { get; set; } = null!;
    [Inject] IPosDevices Devices { get; set; } = null!;
    [Inject] IPosClient Pos { get; set; } = null!;
    [Inject] DocumentPrinter Printer { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        // Estado de la resolución: cuando no queda rango no se ofrece convertir.
        if (!EInvoicing) return;
        // On an API failure the status stays null, which keeps CanConvert false. Other exceptions
        // are not caught here.
        try { _einvoice = await EInvoice.GetStatusAsync(); }
        catch (ApiException) { _einvoice = null; }
    }

    private EInvoiceStatusDto? _einvoice;
    private bool _busy, _converting;
    private CustomerDto? _invoiceCustomer;
    private string? _error;
    // La venta del diálogo: se reasigna tras una devolución para repintar el detalle.
    private SaleDto? _latest;

    /// <summary>Factura electrónica posible: venta sin electrónica previa, la resolución
    /// está activa con rango vigente y el cajero tiene el permiso.</summary>
    private bool CanConvert => EInvoicing && Sale is { Type: SaleType.Sale, ElectronicKind: null }
        && _einvoice is { Ready: true, InvoiceRangeAvailable: true }
        && Session.Has("einvoice.choose");

    private bool EInvoicing => Session.HasModule("EInvoicing");

    /// <summary>Una venta con cantidad pendiente de devolver y el permiso de ventas.</summary>
    private bool CanReturn => Sale.Type == SaleType.Sale && Sale.Lines.Any(l => l.Quantity > l.Returned)
        && Session.Has("sales.create");

    private async Task ReturnAsync()
    {
        var r = await (await Dialogs.ShowAsync<ReturnSaleDialog>("Devolución sobre " + Sale.Number,
            new DialogParameters<ReturnSaleDialog> { { x => x.Sale, Sale } },
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true })).Result;
        // A cancelled or empty result skips the reload and leaves the parent list alone.
        if (r is null || r.Canceled)
        {
            return;
        }
        try
        {
            // La venta cambió en servidor: se relee y se avisa para recargar el listado.
            Sale = _latest = await Pos.GetSaleAsync(Sale.Id);
            await OnChanged.InvokeAsync(Sale);
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// The parent may re-render with the old sale after OnChanged fires. The reloaded copy in
    /// _latest wins, but only while it is for the same sale id.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (_latest is not null && _latest.Id == Sale.Id)
        {
            Sale = _latest;
        }
    }

    /// <summary>Abre el formulario de conversión: primero el cliente de la factura.</summary>
    private async Task StartConvertAsync()
    {
        _error = null;
        // The form opens before the lookup, so if the lookup fails it still shows with an empty
        // customer for a manual pick.
        _converting = true;
        try
        {
            var page = await Customers.GetCustomersAsync(Sale.CustomerDocument, 0, 20);
            // The sale's customer is prefilled only if it appears among the first 20 matches for
            // its document. Otherwise the field stays empty and a pick is required.
            _invoiceCustomer = page.Items.FirstOrDefault(c => c.Id == Sale.CustomerId);
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Blank text searches with null. Inactive customers are dropped after the 15-row page arrives,
    /// so fewer than 15 may show.
    /// </summary>
    private async Task<IEnumerable<CustomerDto>> SearchCustomersAsync(string? text, CancellationToken ct) =>
        (await Customers.GetCustomersAsync(string.IsNullOrWhiteSpace(text) ? null : text, 0, 15, ct))
            .Items.Where(c => c.IsActive);

    private Task NewCustomerAsync() => OpenCustomerAsync(null);
    private Task EditCustomerAsync() => OpenCustomerAsync(_invoiceCustomer);

    private async Task OpenCustomerAsync(CustomerDto? customer)
    {
        var r = await (await Dialogs.ShowAsync<CustomerDialog>(customer?.Name ?? "Nuevo cliente",
            new DialogParameters<CustomerDialog> { { x => x.Customer, customer } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true })).Result;
        // Only a saved dialog that returns a customer replaces the choice. Cancelling keeps the
        // current one.
        if (r is { Canceled: false } && r.Data is CustomerDto saved)
        {
            _invoiceCustomer = saved;
        }
    }

    private async Task ConvertAsync()
    {
        // No request is sent without a customer.
        if (_invoiceCustomer is null)
        {
            _error = "Elija el cliente de la factura.";
            return;
        }
        _busy = true;
        _error = null;
        try
        {
            var doc = await EInvoice.ConvertToInvoiceAsync(Sale.Id,
                new ConvertToInvoiceRequest(_invoiceCustomer.Id, null));
            // La DIAN puede responder al momento; si no, queda en transmisión.
            Snackbar.Add(doc.Status switch
            {
                EDocStatus.Accepted => "Factura " + doc.Number + " aceptada por la DIAN.",
                EDocStatus.Rejected => "Factura " + doc.Number + " rechazada por la DIAN.",
                _ => "Factura " + doc.Number + " emitida; queda en transmisión.",
            }, doc.Status == EDocStatus.Rejected ? Severity.Warning : Severity.Success);
            // The invoice exists from here on, so the form closes even if the reload below fails.
            _converting = false;
            // La venta cambió en servidor: se relee para pintar la referencia y se
            // avisa al padre para que recargue el listado.
            Sale = _latest = await Pos.GetSaleAsync(Sale.Id);
            // The title changes only once the server reports an electronic number.
            if (Sale.ElectronicNumber is not null)
            {
                await MudDialog.SetTitleAsync(Sale.ElectronicNumber);
            }
            await OnChanged.InvokeAsync(Sale);
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
        finally
        {
            // Runs on failure too, so the issue button is never left disabled.
            _busy = false;
        }
    }

    /// <summary>Envía el comprobante al correo que se escriba, con el del cliente de entrada.</summary>
    private async Task EmailAsync()
    {
        try
        {
            var mail = await EInvoice.GetSaleEmailAsync(Sale.Id);
            var r = await (await Dialogs.ShowAsync<EmailPromptDialog>("Enviar " + (Sale.ElectronicNumber ?? Sale.Number),
                new DialogParameters<EmailPromptDialog> { { x => x.Email, mail.Email } },
                new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true })).Result;
            if (r is not { Canceled: false, Data: string email }) return;
            var sent = await EInvoice.ResendSaleEmailAsync(Sale.Id, new ResendSaleEmailRequest(email));
            Snackbar.Add(sent.Message, sent.EmailSent ? Severity.Success : Severity.Warning);
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    /// <summary>Reimprimir un tiquete pide el PIN del supervisor; su id viaja en la petición.</summary>
    private async Task PrintAsync()
    {
        try
        {
            var (proceed, supervisorId) = await Supervisor.EnsureAsync("sales.reprint",
                "Reimprimir el tiquete " + Sale.Number, null);
            // A declined or failed PIN prompt ends silently with nothing printed.
            if (!proceed)
            {
                return;
            }
            // El servidor arma el tiquete.
            var print = await Pos.GetSalePrintAsync(Sale.Id, false, default, supervisorId);
            var outcome = await Printer.PrintAsync(print, false);
            // A printer failure is a warning, not an exception.
            Snackbar.Add(outcome.Message, outcome.Success ? Severity.Success : Severity.Warning);
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }
}
