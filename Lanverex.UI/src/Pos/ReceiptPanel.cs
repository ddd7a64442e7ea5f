using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pages.Sales;

namespace Lanverex.UI.Pos;

// Recibo de una venta ya cobrada: resumen del pago, estado del documento electronico,
// impresion y envio al cliente.
public partial class ReceiptPanel
{
    private ElectronicDocumentDto? _doc;
    private bool _retrying;

    // Lo que el cajero ya sabe del cliente para no volverlo a pedir.
    private string? _email;
    private string? _phone;
    private string? _sent;
    private bool _sending;
    private bool _sentOk;
    // El canal que esta abierto en la ficha. Uno solo: correo o WhatsApp.
    private string? _channel;
    private bool _whatsApp;

    // Para devolver el foco a "Nueva venta" cuando se cierra el "¿Imprimir?", que si no
    // se lo lleva Blazor al <body>.
    private bool _wasAsking;

    // Las casillas salen ya escritas, asi que Enter vale.
    private async Task SendKey(KeyboardEventArgs e)
    {
        // The _sending check stops a repeated Enter from sending twice while a send is in
        // progress.
        if (e.Key == "Enter" && CanSend && !_sending)
            await SendAsync();
    }

    protected override async Task OnInitializedAsync()
    {
        // If the channel lookup fails, _whatsApp stays false, the WhatsApp button is hidden and
        // the panel still opens.
        try
        {
            var c = await Messaging.GetMessagingChannelsAsync();
            _whatsApp = c.WhatsAppEnabled;
        }
        catch (ApiException) { }

        var sale = State.LastSale;
        // The generic final consumer has no contact details worth prefilling.
        if (sale is null
            || (State.Context?.FinalConsumerId is { } fc && sale.CustomerId == fc))
            return;

        try
        {
            // Se busca por documento y se toma el que coincide por id.
            var c = (await Customers.GetCustomersAsync(sale.CustomerDocument, 0, 5))
                    .Items.FirstOrDefault(x => x.Id == sale.CustomerId);
            // Contact details are prefilled only when the customer gave data consent. Otherwise
            // the cashier types them.
            if (c is not null && c.DataConsent)
            {
                _email = c.Email;
                _phone = c.Phone;
            }
        }
        catch (ApiException) { }
    }

    // El foco va al boton que responde a Enter: "Sí, imprimir" o "Nueva venta".
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await Js.FocusAsync(State.AskingToPrint ? "#ask-yes" : "#pos-next");
        }
        // Desaparece el dialogo: seguirlo con el foco.
        else if (_wasAsking && !State.AskingToPrint)
        {
            await Js.FocusAsync("#pos-next");
        }
        // This records the state for the next render, so the focus only moves when the dialog has
        // just closed.
        _wasAsking = State.AskingToPrint;
    }

    // Las flechas mueven el foco entre Si y No. Enter no se toca: es click del boton enfocado.
    private async Task AskKey(KeyboardEventArgs e)
    {
        if (e.Key == "ArrowRight") await Js.FocusAsync("#ask-no");
        else if (e.Key == "ArrowLeft") await Js.FocusAsync("#ask-yes");
    }

    /// <summary>
    /// Cash counts what was handed over, change included, and other methods their charged amount. A
    /// 100 cash note on an 80 sale shows 100.
    /// </summary>
    private static decimal Received(SaleDto sale)
        => sale.Payments.Sum(p => p.Method == PayMethod.Cash ? p.Tendered : p.Amount);

    // El desglose solo aporta algo cuando hay mas de una forma de pago, IGTF, divisas o
    // devolucion por cambio. Un solo pago en efectivo en moneda local ya lo dice el encabezado.
    private static bool ShowPaymentDetail(SaleDto sale)
    {
        if (sale.ExchangeReturnNumber is not null || sale.IgtfAmount > 0) return true;
        if (sale.Payments.Count != 1) return true;
        var only = sale.Payments[0];
        // Only a single cash payment with no foreign currency skips the breakdown.
        return only is not { Method: PayMethod.Cash, Currency: null };
    }

    // El vuelto entregado, discriminado por moneda: lo que salio en divisas va por pago y
    // el resto en moneda local.
    private string ChangeText(SaleDto sale)
    {
        var changed = sale.Payments
            .Where(p => p.ChangeCurrency is not null && p.Change > 0).ToList();

        // Local-currency change is the total change minus what went back in foreign currency. For
        // example, Change 50 with one payment returning 30 in foreign currency leaves 20 local,
        // shown as "20 + foreign amount".
        var localChange = sale.Change - changed.Sum(p => p.Change);
        var parts = changed.Select(p => Foreign(p.ChangeForeign, p.ChangeCurrency!)).ToList();
        // With no foreign change the local amount is always shown, even at zero, so the line is
        // never empty.
        if (localChange > 0 || parts.Count == 0) parts.Insert(0, PosState.Money(localChange));

        return string.Join(" + ", parts);
    }

    private string Foreign(decimal amount, string code)
    {
        // Without rates or a matching entry, a CurrencyInfoDto is built from the code alone so the
        // amount still formats.
        var currency = State.Rates?.Currencies.FirstOrDefault(c => c.Code == code)
                       ?? new CurrencyInfoDto(code, code, code, 2);
        return CountryFormat.Money(amount, currency);
    }

    // El tipo tarjeta lleva marca y aprobacion; el resto va con el nombre libre que dio el
    // cajero (Zelle, Banco de Venezuela, PagoMovil...) y la referencia cuando la hay.
    private static string Label(SalePaymentDto p) => p.Method switch
    {
        PayMethod.Cash => "Efectivo recibido",
        PayMethod.Card => $"{p.MethodName ?? "Tarjeta"} {p.CardBrand} · aprob. {p.ApprovalCode}",
        _ => p.Reference is null ? (p.MethodName ?? p.Method.ToString()) : $"{p.MethodName} · {p.Reference}",
    };

    // Sin impresora de tiquetes el navegador abre su dialogo de impresion, asi que el
    // boton deja de decir "Reimprimir".
    private bool NoTicketPrinter => Devices.Settings.Connection == PrinterConnection.None;
    /// <summary>
    /// Without a ticket printer every print is an original, since the browser dialog has nothing to
    /// reprint.
    /// </summary>
    private bool PrintOriginal => NoTicketPrinter || !State.LastSalePrinted;

    private async Task PrintAsync(SaleDto sale)
    {
        try
        {
            if (PrintOriginal)
            {
                await State.PrintSaleAsync(sale, false);
            }
            else
            {
                await State.ReprintAsync(sale.Id, sale.Number);
            }
        }
        catch (ApiException ex)
        {
            State.Error = ex.Message;
        }
    }

    private async Task FixAsync(SaleDto sale, EInvoiceFix fix)
    {
        _retrying = true;
        try
        {
            var doc = await EInvoice.GetDocumentForSaleAsync(sale.Id);
            if (doc is not null)
            {
                if (fix.Area == EInvoiceFixArea.Numbering)
                {
                    // Reenviar identico traeria el mismo rechazo: se elige otro numero y
                    // se reenvia con el.
                    var info = await EInvoice.GetRenumberInfoAsync(doc.Id);
                    var renumber = await Dialogs.ShowAsync<EInvoiceRenumberDialog>($"Reenviar {doc.Number} con otro número",
                                  new DialogParameters<EInvoiceRenumberDialog>
                                  {
                                      { x => x.Info, info },
                                      { x => x.Reason, doc.LastError },
                                  },
                                  new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
                    // Only a confirmed dialog with a number renumbers. Cancelling leaves the
                    // document as it was.
                    if (await renumber.Result is { Canceled: false, Data: long number })
                    {
                        doc = await EInvoice.RenumberAsync(doc.Id, new(number));
                        _doc = doc;
                    }
                    _retrying = false;
                    return;
                }
                EInvoiceCustomerInput? corrected = null;
                if (fix.Area == EInvoiceFixArea.Buyer)
                {
                    // El reenvio identico solo serviria para repetir el mismo rechazo: se
                    // corrigen antes los datos del cliente.
                    var correct = await Dialogs.ShowAsync<EInvoiceCustomerDialog>($"Corregir y reenviar {doc.Number}",
                                  new DialogParameters<EInvoiceCustomerDialog>
                                  {
                                      { x => x.Initial, new EInvoiceCustomerInput((CustomerDocType)doc.CustomerDocType, doc.CustomerDocument, doc.CustomerName, doc.CustomerEmail, null, null) },
                                      { x => x.Intro, $"Motivo del rechazo: {doc.LastError}" },
                                      { x => x.AcceptText, "Reenviar" },
                                  },
                                  new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
                    if (await correct.Result is not { Canceled: false, Data: EInvoiceCustomerInput input })
                    {
                        _retrying = false;
                        return;
                    }
                    corrected = input;
                }
                // Without a customer correction, corrected stays null and the document is resent
                // unchanged.
                doc = await EInvoice.RetryAsync(doc.Id, corrected);
                _doc = doc;
            }
        }
        catch (ApiException ex)
        {
            // If the call fails, the latest known document is kept (fetched if none is loaded yet)
            // and only its LastError is replaced, so the rejection box shows the API message next
            // to the number and status.
            var current = _doc ?? await EInvoice.GetDocumentForSaleAsync(sale.Id);
            _doc = current is null ? null : current with { LastError = ex.Message };
        }
        finally
        {
            _retrying = false;
        }
    }

    // Abre o cierra la casilla del canal y le pasa el foco.
    private async Task Toggle(string channel)
    {
        _channel = _channel == channel ? null : channel;
        _sent = null;
        StateHasChanged();
        // StateHasChanged solo agenda el render: sin esperar al Yield el foco lo calcularia
        // contra el DOM viejo (la ficha todavia no esta) y el cajero tendria que buscar la casilla.
        await Task.Yield();
        if (_channel is not null) await Js.FocusAsync("#done-contact");
    }

    /// <summary>
    /// With no channel open this checks the phone, but the send box is only shown when a channel is
    /// open.
    /// </summary>
    private bool CanSend => _channel == "email" ? !string.IsNullOrWhiteSpace(_email) : !string.IsNullOrWhiteSpace(_phone);

    private async Task SendAsync()
    {
        _sending = true;
        _sent = null;
        try
        {
            var r = await Messaging.SendSaleAsync(State.LastSale!.Id,
                new(_channel == "email" ? _email?.Trim() : null, _channel == "whatsapp" ? _phone?.Trim() : null));
            _sent = r.Message;
            // Success depends on the delivery flags, not on the message, which is shown either
            // way.
            _sentOk = r.EmailSent || r.WhatsAppSent;
        }
        catch (ApiException ex)
        {
            _sent = ex.Message;
            _sentOk = false;
        }
        finally
        {
            _sending = false;
        }
    }

    /// <summary>
    /// A null status is shown as pending.
    /// </summary>
    public static string StatusClass(EDocStatus? s) => s switch
    {
        EDocStatus.Accepted => "ok",
        EDocStatus.Rejected => "error",
        _ => "pending",
    };

    /// <summary>
    /// Accepted and Rejected are final and checked first. Contingency then overrides Sent and
    /// the queued text.
    /// </summary>
    public static string StatusText(EDocStatus? status, string? error, bool contingency) => status switch
    {
        EDocStatus.Accepted => "Aceptado por la DIAN.",
        EDocStatus.Rejected => "Rechazado: " + error,
        _ when contingency => "Sin respuesta de la DIAN o del proveedor: quedó en contingencia y se reenvía solo al volver la conexión. La venta es válida.",
        EDocStatus.Sent => "Recibido por el proveedor: falta la respuesta de la DIAN.",
        _ => "En cola: se envía a la DIAN en unos segundos.",
    };
}
