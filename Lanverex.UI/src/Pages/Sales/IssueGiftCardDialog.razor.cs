/*
 * Collects the card's type, amount, customer, expiry and code, and takes the money through
 * ReceivePaymentDialog before asking the server to issue the card. The issued card becomes this
 * dialog's result, which the caller reads as its Data.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Sales;

/// <summary>
/// Emite un bono o una tarjeta regalo desde la oficina (<c>gift-cards</c>): tipo, valor, cliente, vigencia y
/// código; su valor se recibe en <see cref="ReceivePaymentDialog"/>. Cierra con la tarjeta emitida.
/// </summary>
public partial class IssueGiftCardDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Inject] private ICommercialClient Commercial { get; set; } = null!;
    [Inject] private ICustomerClient Customers { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;

    private GiftCardType _type = GiftCardType.Voucher;
    private decimal _amount;
    private CustomerDto? _customer;
    private DateTime? _expires;
    private string? _code;
    private bool _busy;
    private string? _error;

    private async Task<IEnumerable<CustomerDto>> SearchCustomersAsync(string? text, CancellationToken ct)
    {
        // Asks only for the first 15 customers and then drops inactive ones and the final
        // consumer, so fewer than 15 may be offered.
        var page = await Customers.GetCustomersAsync(string.IsNullOrWhiteSpace(text) ? null : text, 0, 15, ct);
        return page.Items.Where(c => c.IsActive && !c.IsFinalConsumer);
    }

    private async Task IssueAsync()
    {
        var pay = await Dialogs.ShowAsync<ReceivePaymentDialog>(_type == GiftCardType.Voucher ? "Valor del bono" : "Valor de la tarjeta regalo",
            new DialogParameters<ReceivePaymentDialog> { { x => x.Amount, _amount } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        // If the payment is cancelled, this dialog stays open with its fields as they were.
        if (await pay.Result is not { Canceled: false, Data: ReceivePaymentRequest payment }) return;
        _busy = true; _error = null;
        try
        {
            // The expiry keeps only its date, and a blank code is sent as null. When the call
            // throws ApiException, the dialog stays open and shows the message.
            MudDialog.Close(DialogResult.Ok(await Commercial.IssueGiftCardAsync(new IssueGiftCardRequest(_type, _amount,
                _expires is { } e ? DateOnly.FromDateTime(e) : null, _customer?.Id, string.IsNullOrWhiteSpace(_code) ? null : _code, payment))));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
