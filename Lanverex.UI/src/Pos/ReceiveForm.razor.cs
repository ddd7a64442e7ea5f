/*
 * Collects one register payment and hands it to the parent through OnSubmit as a
 * ReceivePaymentRequest. On start it loads the store's payment methods, keeps the cash, card and
 * transfer kinds in sort order, and pre-fills the amount from Suggested. The text fields feed the
 * Amount, Tendered and Change properties, and CanSubmit gates both the Enter key and the submit
 * button against them. For card payments on an integrated terminal, SubmitAsync charges the
 * terminal first. It then reuses the stored approval and the per-instance operation key on a
 * retry, so a repeated submit is not a new payment.
 */
using Lanverex.Contracts;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lanverex.UI.Pos;

/// <summary>Captura un pago de caja (abono o de cuenta) reutilizable: valor sugerido y métodos de pago de la
/// tienda. Con <c>FixedAmount</c> el valor queda fijo al sugerido (pago de una compra). Datáfono: cobra por
/// el puente y captura la aprobación.</summary>
public class ReceiveForm : ComponentBase
{
    [Inject] private PosState State { get; set; } = null!;
    [Inject] private IPaymentTerminal Terminal { get; set; } = null!;
    [Inject] private IStoreClient Stores { get; set; } = null!;

    /// <summary>
    /// Formatted with the "0" pattern, so it carries no decimals or group separators. A value of
    /// 1500.6 is shown as "1501".
    /// </summary>
    [Parameter] public decimal? Suggested { get; set; }

    /// <summary>Tope del propio pago (p. ej. el saldo de la venta); evita cobrar de más.</summary>
    [Parameter] public decimal? Max { get; set; }
    [Parameter] public bool FixedAmount { get; set; }
    [Parameter] public EventCallback<ReceivePaymentRequest> OnSubmit { get; set; }
    [Parameter] public string SubmitLabel { get; set; } = "Recibir";

    /// <summary>
    /// Holds only the cash, card and transfer methods. The rendering branches and CanSubmit assume
    /// no other kinds are present.
    /// </summary>
    private List<PaymentMethodDto> _methods = [];
    private PaymentMethodDto? _method;
    private string _amount = string.Empty;
    private string _tendered = string.Empty;
    private string _reference = string.Empty;
    private string? _error;
    private bool _busy;
    /// <summary>
    /// Created once for each form instance, so every submit from the same form, including retries,
    /// sends the same key.
    /// </summary>
    private readonly Guid _operationKey = Guid.NewGuid();
    /// <summary>
    /// The terminal's approval and the amount it was for, kept like the key, so a retry of that
    /// amount after a failed callback submits it again instead of charging the card twice.
    /// </summary>
    private (decimal Amount, CardChargeResult Result)? _charged;

    protected override async Task OnInitializedAsync()
    {
        _amount = Suggested?.ToString("0") ?? string.Empty;
        try
        {
            var all = await Stores.GetPaymentMethodsAsync();
            _methods = all
                .Where(m => m.Kind is PayMethod.Cash or PayMethod.Card or PayMethod.Transfer)
                .OrderBy(m => m.SortOrder)
                .ToList();
            // When the store has no usable methods, this stays null and CanSubmit remains false.
            _method = _methods.FirstOrDefault();
        }
        catch (ApiException ex)
        {
            // On a load failure the method list stays empty, so no method buttons render and the
            // error notice shows the API message.
            _error = ex.Message;
        }
    }

    private void Select(PaymentMethodDto m)
    {
        _method = m;
        // Clears the per-method inputs so that a transfer reference is not reused as a card
        // approval, or the reverse. The amount itself is kept.
        _reference = _tendered = string.Empty;
        _error = null;
    }

    /// <summary>
    /// Input that fails to parse becomes 0, which CanSubmit rejects because it requires Amount &gt;
    /// 0.
    /// </summary>
    private decimal Amount => Parse(_amount);
    /// <summary>
    /// A blank received field counts as exact payment. This lets cash pass the Tendered &gt;=
    /// Amount check with no change due.
    /// </summary>
    private decimal Tendered => string.IsNullOrWhiteSpace(_tendered) ? Amount : Parse(_tendered);
    /// <summary>
    /// Example: Amount 20000 with "50.000" received parses to 50000, giving change of 30000.
    /// Overpayment never goes negative.
    /// </summary>
    private decimal Change => Math.Max(0m, Tendered - Amount);

    /// <summary>
    /// The card rule asks for a typed approval only when the terminal is not integrated and the
    /// method requires a reference. The transfer rule asks for a reference only when the method
    /// requires one. Cash asks for enough money received.
    /// </summary>
    private bool CanSubmit => _method is not null && Amount > 0
        && (Max is null || Amount <= Max)
        && (_method.Kind != PayMethod.Cash || Tendered >= Amount)
        && (_method.Kind != PayMethod.Card || Terminal.IsIntegrated || !_method.RequiresReference || _reference.Trim().Length > 0)
        && (_method.Kind != PayMethod.Transfer || !_method.RequiresReference || _reference.Trim().Length > 0);

    private Task OnKey(KeyboardEventArgs e)
    {
        // Enter submits from any of the form's inputs. SubmitAsync checks CanSubmit again on its
        // own.
        return e.Key == "Enter" && CanSubmit ? SubmitAsync() : Task.CompletedTask;
    }

    private async Task SubmitAsync()
    {
        // The _busy flag blocks a second submit while one is running, for example Enter pressed
        // during a click. A missing register returns silently without setting an error.
        if (!CanSubmit || _busy || State.Register is null) return;
        _busy = true;
        _error = null;
        try
        {
            string? brand = null, last4 = null, approval = null;
            if (_method!.Kind == PayMethod.Card)
            {
                if (Terminal.IsIntegrated)
                {
                    // The terminal is charged before OnSubmit runs, unless it already approved this
                    // amount. On a decline the error is shown and nothing is submitted; any
                    // exception from the terminal counts as a decline carrying its message.
                    CardChargeResult result;
                    try
                    {
                        // The stored approval is reused only for the same amount. After an edit
                        // the terminal is charged again, and its result replaces the stored one.
                        result = _charged is { } kept && kept.Amount == Amount
                            ? kept.Result : await Terminal.ChargeAsync(Amount, "ABONO");
                    }
                    catch (Exception ex) { result = new CardChargeResult(false, null, null, null, null, ex.Message); }
                    if (!result.Approved)
                    {
                        _error = "Datáfono: " + result.Message;
                        return;
                    }
                    // Stored only after approval, so a declined attempt leaves any earlier
                    // approval untouched.
                    _charged = (Amount, result);

                    brand = result.CardBrand;
                    last4 = result.CardLast4;
                    approval = result.ApprovalCode;
                }
                else
                {
                    // Without an integrated terminal, the approval code typed by the cashier is
                    // sent in place of one from the terminal.
                    approval = _reference.Trim();
                }
            }

            // The received amount is sent only for cash, and the reference only for a non-blank
            // transfer. The card brand and last four digits come only from an integrated terminal.
            await OnSubmit.InvokeAsync(new ReceivePaymentRequest(
                State.Register!.Id, _method.Kind, Amount,
                _method.Kind == PayMethod.Cash ? Tendered : null,
                _method.Id,
                _method.Kind == PayMethod.Transfer && _reference.Trim().Length > 0 ? _reference.Trim() : null,
                brand, last4, approval,
                OperationKey: _operationKey));
        }
        finally
        {
            // Also runs on the early decline return and when the callback throws, so the form
            // never stays locked.
            _busy = false;
        }
    }

    /// <summary>
    /// Dots are removed before parsing, so "1.500" reaches TryParseNumber as "1500".
    /// </summary>
    private static decimal Parse(string s) =>
        PosState.TryParseNumber(s.Replace(".", ""), out var v) ? v : 0;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pay-methods");
        builder.AddAttribute(2, "role", "tablist");
        // Each button reuses sequence numbers 3 to 7. Blazor's diffing depends on these numbers
        // staying constant literals, so they must not be computed.
        foreach (var m in _methods)
        {
            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "class", _method?.Id == m.Id ? "active" : "");
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(m)));
            builder.AddContent(7, m.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "pay-row");

        builder.OpenElement(11, "label");
        builder.AddAttribute(12, "class", "pos-field");
        builder.AddMarkupContent(13, "<span>Valor</span>\r\n        ");
        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "id", "recv-amount");
        builder.AddAttribute(16, "class", "nx-no-enter pos-input big nx-amount");
        builder.AddAttribute(17, "inputmode", "numeric");
        builder.AddAttribute(18, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        // With FixedAmount the field cannot be edited and the amount stays at the Suggested value.
        builder.AddAttribute(19, "disabled", FixedAmount);
        builder.AddAttribute(20, "value", BindConverter.FormatValue(_amount));
        // The oninput binder and SetUpdatesAttributeName together give two-way binding that
        // updates on every keystroke, so CanSubmit and Change refresh while typing.
        builder.AddAttribute(21, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _amount = value, _amount));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        if (_method is { Kind: PayMethod.Cash })
        {
            builder.OpenElement(22, "label");
            builder.AddAttribute(23, "class", "pos-field");
            builder.AddMarkupContent(24, "<span>Recibido</span>\r\n            ");
            builder.OpenElement(25, "input");
            builder.AddAttribute(26, "class", "nx-no-enter pos-input big nx-amount");
            builder.AddAttribute(27, "inputmode", "numeric");
            builder.AddAttribute(28, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
            // The placeholder shows the amount due, matching the rule that a blank received field
            // means exact payment.
            builder.AddAttribute(29, "placeholder", PosState.Money(Amount));
            builder.AddAttribute(30, "value", BindConverter.FormatValue(_tendered));
            builder.AddAttribute(31, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _tendered = value, _tendered));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_method is { Kind: PayMethod.Card } && !Terminal.IsIntegrated)
        {
            builder.OpenElement(32, "label");
            builder.AddAttribute(33, "class", "pos-field");
            builder.OpenElement(34, "span");
            builder.AddContent(35, _method.RequiresReference ? "Aprobación (obligatoria)" : "Aprobación (opcional)");
            builder.CloseElement();
            builder.OpenElement(36, "input");
            builder.AddAttribute(37, "class", "nx-no-enter pos-input");
            builder.AddAttribute(38, "maxlength", "30");
            builder.AddAttribute(39, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
            builder.AddAttribute(40, "value", BindConverter.FormatValue(_reference));
            builder.AddAttribute(41, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _reference = value, _reference));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_method is not null && _method.Kind != PayMethod.Card)
        {
            builder.OpenElement(42, "label");
            builder.AddAttribute(43, "class", "pos-field");
            builder.OpenElement(44, "span");
            builder.AddContent(45, _method.RequiresReference ? "Referencia (obligatoria)" : "Referencia");
            builder.CloseElement();
            builder.AddMarkupContent(46, "\r\n            ");
            builder.OpenElement(47, "input");
            builder.AddAttribute(48, "class", "nx-no-enter pos-input");
            builder.AddAttribute(49, "maxlength", "60");
            builder.AddAttribute(50, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
            builder.AddAttribute(51, "value", BindConverter.FormatValue(_reference));
            builder.AddAttribute(52, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _reference = value, _reference));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The change line appears only for cash and only when more than the amount was received.
        if (_method is { Kind: PayMethod.Cash } && Change > 0)
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "pay-change");
            builder.AddMarkupContent(55, "<span>Cambio</span>");
            builder.OpenElement(56, "strong");
            builder.AddContent(57, PosState.Money(Change));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenComponent<PosErrorNotice>(58);
        builder.AddComponentParameter(59, "Message", _error);
        // Lets the notice clear _error when it is dismissed.
        builder.AddComponentParameter(60, "MessageChanged", EventCallback.Factory.Create<string>(this, (string value) => _error = value));
        builder.CloseComponent();
        builder.AddMarkupContent(61, "\r\n");

        builder.OpenElement(62, "button");
        builder.AddAttribute(63, "type", "button");
        builder.AddAttribute(64, "class", "pos-primary");
        // The button also stays disabled while a submit runs, which matches the _busy guard in
        // SubmitAsync.
        builder.AddAttribute(65, "disabled", !CanSubmit || _busy);
        builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
        builder.AddContent(67, SubmitLabel);
        builder.AddContent(68, " ");
        builder.AddMarkupContent(69, "<kbd>Enter</kbd>");
        builder.CloseElement();
    }
}
