/*
 * Sells a gift card in two stages. First the cashier types an amount and a number of months of
 * validity. Once the parsed Amount is positive, a ReceiveForm appears fixed to that amount, and
 * its submitted ReceivePaymentRequest is passed to IssueAsync. IssueAsync computes the expiry,
 * requests the card from ICommercialClient.IssueGiftCardAsync and stores it in _issued, which
 * switches the body to the card code and balance and relabels the footer button from Cancelar to
 * Terminar. API errors go to State.Error while the form stays in place.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Lanverex.Contracts;

namespace Lanverex.UI.Pos;

/// <summary>Venta de una tarjeta de regalo: valor, vigencia y código.</summary>
public class GiftCardPanel : ComponentBase
{
    private string _amount = string.Empty;
    /// <summary>
    /// Defaults to twelve months; text that is empty, not an integer, zero or negative leaves the
    /// card without an expiry.
    /// </summary>
    private string _months = "12";
    /// <summary>
    /// Null until a card is issued; once it is set, the input fields and the ReceiveForm are no
    /// longer rendered.
    /// </summary>
    private GiftCardDto? _issued;

    [Inject] private ICommercialClient Commercial { get; set; } = default!;
    [Inject] private PosJs Js { get; set; } = default!;
    [Inject] private PosState State { get; set; } = default!;

    /// <summary>
    /// Recomputed from the raw text on each read. Dots are stripped before parsing, so "50.000" is
    /// parsed as "50000". Any text that PosState.TryParseNumber rejects gives 0, which hides the
    /// ReceiveForm.
    /// </summary>
    private decimal Amount =>
        PosState.TryParseNumber(_amount.Replace(".", ""), out var value) ? value : 0m;

    protected override Task OnAfterRenderAsync(bool firstRender) =>
        firstRender ? Js.FocusAsync("#gift-amount") : Task.CompletedTask;

    private async Task IssueAsync(ReceivePaymentRequest payment)
    {
        // Cleared first so that a message from an earlier failed attempt does not stay on screen
        // after a retry.
        State.Error = null;
        try
        {
            // For "12" the expiry is today's date moved twelve months ahead; for "0" or "" it is
            // null.
            DateOnly? expires = int.TryParse(_months, out var months) && months > 0
                ? DateOnly.FromDateTime(DateTime.Today.AddMonths(months))
                : null;
            _issued = await Commercial.IssueGiftCardAsync(
                new IssueGiftCardRequest(GiftCardType.GiftCard, Amount, expires, null, null, payment));
        }
        catch (ApiException ex) { State.Error = ex.Message; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosModal>(0);
        builder.AddComponentParameter(1, "Title", "Vender tarjeta regalo");
        builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, State.Close));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(body =>
        {
            // Once a card is issued, the body shows only its code and balance, and the return
            // skips the input form entirely.
            if (_issued is { } card)
            {
                body.OpenElement(4, "div");
                body.AddAttribute(5, "class", "pay-change big");
                body.AddMarkupContent(6, "<span>Código de la tarjeta</span>");
                body.OpenElement(7, "strong");
                body.AddAttribute(8, "class", "nx-mono");
                body.AddContent(9, card.Code);
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(10, "\r\n            ");
                body.OpenElement(11, "div");
                body.AddAttribute(12, "class", "pos-hint ok");
                body.AddContent(13, "Saldo ");
                body.AddContent(14, PosState.Money(card.Balance));
                // Adds the expiry text only when the returned card has ExpiresOn; a card without
                // one shows just the balance.
                body.AddContent(15, card.ExpiresOn is { } expires ? $" · vence el {expires:dd/MM/yyyy}" : "");
                body.AddContent(16, ".");
                body.CloseElement();
                return;
            }

            body.OpenElement(17, "div");
            body.AddAttribute(18, "class", "pay-row");
            body.OpenElement(19, "label");
            body.AddAttribute(20, "class", "pos-field");
            body.AddMarkupContent(21, "<span>Valor de la tarjeta</span>\r\n                    ");
            body.OpenElement(22, "input");
            body.AddAttribute(23, "id", "gift-amount");
            body.AddAttribute(24, "class", "pos-input big nx-amount");
            body.AddAttribute(25, "inputmode", "numeric");
            body.AddAttribute(26, "value", BindConverter.FormatValue(_amount));
            body.AddAttribute(27, "oninput", EventCallback.Factory.CreateBinder(this, value => _amount = value, _amount));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(28, "\r\n                ");
            body.OpenElement(29, "label");
            body.AddAttribute(30, "class", "pos-field");
            body.AddMarkupContent(31, "<span>Meses de vigencia (vacío: no vence)</span>\r\n                    ");
            body.OpenElement(32, "input");
            body.AddAttribute(33, "class", "pos-input");
            body.AddAttribute(34, "inputmode", "numeric");
            body.AddAttribute(35, "value", BindConverter.FormatValue(_months));
            body.AddAttribute(36, "oninput", EventCallback.Factory.CreateBinder(this, value => _months = value, _months));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();
            body.CloseElement();

            // Amount is reparsed on each render, so the payment form appears and disappears as the
            // value text changes.
            if (Amount > 0m)
            {
                body.OpenComponent<ReceiveForm>(37);
                body.AddComponentParameter(38, "Suggested", (decimal?)Amount);
                body.AddComponentParameter(39, "Max", (decimal?)Amount);
                body.AddComponentParameter(40, "FixedAmount", true);
                body.AddComponentParameter(41, "SubmitLabel", "Cobrar y emitir");
                body.AddComponentParameter(42, "OnSubmit", EventCallback.Factory.Create<ReceivePaymentRequest>(this, IssueAsync));
                // Keying by Amount makes Blazor replace the ReceiveForm instance whenever the
                // amount changes, for example from 5000 to 50000, instead of passing new
                // parameters to the existing instance.
                body.SetKey(Amount);
                body.CloseComponent();
            }
        }));
        builder.AddAttribute(43, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenElement(44, "button");
            footer.AddAttribute(45, "type", "button");
            footer.AddAttribute(46, "class", "pos-secondary");
            footer.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, State.Close));
            footer.AddContent(48, _issued is null ? "Cancelar" : "Terminar");
            footer.AddContent(49, " ");
            footer.AddMarkupContent(50, "<kbd>Esc</kbd>");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }
}
