/*
 * Numeric prompt inside the point-of-sale screen that edits the selected line's quantity or price,
 * asks the sale price of a product being added, or sets a discount on one line or on the whole
 * draft. OnInitialized seeds one shared text value from the line or draft held in PosState. The
 * input, the NumPad, the quick-percent buttons and the list-price picker all write into that same
 * value. ApplyAsync parses it, asks for supervisor authorization where the session's permissions
 * or discount limit require it, then calls the matching PosState method. The panel closes only
 * when that call reports success.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pos;

/// <summary>Modal numérico embebido en el POS: cantidad, precio y descuentos por línea o total.</summary>
public class LinePromptPanel : ComponentBase
{
    /// <summary>
    /// Drives the title, label, hint, starting value, apply branch and which extra controls are
    /// drawn; with no value given it behaves as a quantity prompt.
    /// </summary>
    [Parameter] public LinePromptMode Mode { get; set; } = LinePromptMode.Quantity;

    /// <summary>
    /// Raw text of the prompt, never a number; it is parsed only in ApplyAsync and for the
    /// list-price highlight, so half-typed text is harmless until then.
    /// </summary>
    private string _value = string.Empty;
    /// <summary>
    /// Discount kind for the discount modes; it starts as Percent, is overwritten by Fmt when an
    /// existing discount is loaded, and is switched by the two tabs.
    /// </summary>
    private DiscountType _type = DiscountType.Percent;

    /// <summary>
    /// True only in the two discount modes with the percent tab active, and it is what shows the
    /// quick-percent buttons.
    /// </summary>
    private bool IsPercent => Mode is (LinePromptMode.LineDiscount or LinePromptMode.TotalDiscount) && _type == DiscountType.Percent;
    /// <summary>
    /// Price and AskPrice are always amounts, and discounts are amounts only on the value tab;
    /// amounts get their dots stripped before parsing and a NumPad without a decimal key.
    /// </summary>
    private bool IsAmount => Mode is LinePromptMode.Price or LinePromptMode.AskPrice ||
        (Mode is LinePromptMode.LineDiscount or LinePromptMode.TotalDiscount && _type == DiscountType.Amount);

    /// <summary>
    /// Read from PosState on every use, so it follows the current selection; when nothing is
    /// selected, the null-conditional fallbacks below take over.
    /// </summary>
    private DraftLineDto? Line => State.SelectedLine;

    /// <summary>
    /// Any mode not listed, which here is TotalDiscount, falls to the last arm.
    /// </summary>
    private string Title => Mode switch
    {
        LinePromptMode.Quantity => "Cantidad",
        LinePromptMode.Price => "Cambiar precio",
        LinePromptMode.AskPrice => "Precio de venta",
        LinePromptMode.LineDiscount => "Descuento de línea",
        _ => "Descuento al total",
    };

    // Lo que falta por escribir, una sola vez en la línea de arriba — unidad y precio de lista ya se leen en la línea.
    private string? Subtitle => Mode switch
    {
        LinePromptMode.TotalDiscount => "Total " + PosState.Money(State.Draft?.Gross ?? 0m),
        LinePromptMode.AskPrice => State.AskPriceQuantity == 1m ? State.AskPriceProduct?.Name : PosState.Qty(State.AskPriceQuantity) + " × " + State.AskPriceProduct?.Name,
        _ => Line?.Name,
    };

    /// <summary>
    /// Lines sold by unit ask for a count; other lines name their own unit, for example "Cantidad
    /// en kg" when the unit is kg.
    /// </summary>
    private string Label => Mode switch
    {
        LinePromptMode.Quantity => Line?.SellBy == SellBy.Unit ? "Unidades" : "Cantidad en " + Line?.Unit,
        LinePromptMode.Price => "Nuevo precio unitario (impuestos incluidos)",
        LinePromptMode.AskPrice => "Precio unitario (impuestos incluidos)",
        _ => _type == DiscountType.Percent ? "Porcentaje de descuento" : "Valor del descuento",
    };

    // El número con su motivo: cuándo hace falta autorización.
    private string? Hint => Mode switch
    {
        LinePromptMode.Price when Line?.AsksPrice == true => "Este producto pide el precio al venderlo: se corrige sin autorización.",
        LinePromptMode.Price => "Precio de lista " + PosState.Money(Line?.ListPrice ?? 0m) + "." +
            (Session.Has("sales.price-change")
                ? (Session.Has("sales.price-raise") ? "" : " Subirlo requiere autorización de supervisor.")
                : (Session.Has("sales.price-raise") ? " Bajarlo requiere autorización de supervisor." : " Requiere autorización de supervisor.")),
        LinePromptMode.LineDiscount or LinePromptMode.TotalDiscount => !Session.Has("sales.discount")
            ? "Requiere autorización de supervisor."
            : $"Su límite sin autorización es {Session.Current?.MaxDiscountPercent ?? 0:0.##} %.",
        _ => null,
    };

    /// <summary>
    /// Quantity starts at 1 with no line, AskPrice stays blank unless the product carries a
    /// positive price, and the discount modes load the stored discount only when its type is not
    /// None.
    /// </summary>
    protected override void OnInitialized() => _value = Mode switch
    {
        LinePromptMode.Quantity => PosState.Qty(Line?.Quantity ?? 1m),
        LinePromptMode.Price => PosState.Amount(Line?.UnitPrice ?? 0m),
        LinePromptMode.AskPrice => State.AskPriceProduct is { Price: > 0 } product ? PosState.Amount(product.Price) : string.Empty,
        LinePromptMode.LineDiscount when Line is { DiscountType: not DiscountType.None } line => Fmt(line.DiscountValue, line.DiscountType),
        LinePromptMode.TotalDiscount when State.Draft is { TotalDiscountType: not DiscountType.None } draft => Fmt(draft.TotalDiscountValue, draft.TotalDiscountType),
        _ => string.Empty,
    };

    /// <summary>
    /// Also sets _type as a side effect, so the active tab matches the loaded discount; amounts use
    /// Amount formatting and percents use Qty formatting.
    /// </summary>
    private string Fmt(decimal v, DiscountType t) { _type = t; return t == DiscountType.Amount ? PosState.Amount(v) : PosState.Qty(v); }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after the first render so the input with id pos-prompt already exists; later
        // renders leave the focus where the user put it.
        if (firstRender) await Js.FocusAsync("#pos-prompt");
    }

    [Inject] private SupervisorPrompt Supervisor { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private PosJs Js { get; set; } = default!;
    [Inject] private PosState State { get; set; } = default!;

    /// <summary>
    /// Each button writes its number's text into _value and shows as "on" only when _value is
    /// exactly that text, so "10,0" would not light the 10 button.
    /// </summary>
    private static readonly int[] QuickPercents = [5, 10, 15, 20, 30, 50];

    /// <summary>
    /// Enter applies; every other key passes through with no effect.
    /// </summary>
    private Task OnKey(KeyboardEventArgs e) => e.Key == "Enter" ? ApplyAsync() : Task.CompletedTask;

    private async Task ApplyAsync()
    {
        // For amounts the dots are removed first, so 12.500 reaches TryParseNumber as 12500; text
        // that does not parse, or a negative value, sets State.Error and leaves the panel open.
        if (!PosState.TryParseNumber(IsAmount ? _value.Replace(".", "") : _value, out var value) || value < 0)
        {
            State.Error = "Escriba solo números, por ejemplo 2 o 1,5.";
            return;
        }

        // Set by each PosState call; false keeps the panel open so the cashier can correct the
        // entry.
        bool ok;
        switch (Mode)
        {
            case LinePromptMode.Quantity:
                ok = await State.SetQuantityAsync(value);
                break;
            case LinePromptMode.AskPrice:
                // Zero got past the earlier check, but a sale price must be positive.
                if (value <= 0) { State.Error = "Digite el precio de venta."; return; }
                ok = await State.AddAskedPriceAsync(value);
                break;
            // Lines that ask their price at sale are corrected with no supervisor step and a null
            // authorization id, as the hint says.
            case LinePromptMode.Price when Line is { AsksPrice: true }:
                if (value <= 0) { State.Error = "Digite el precio de venta."; return; }
                ok = await State.SetPriceAsync(value, null);
                break;
            case LinePromptMode.Price:
                // Only a price strictly above list counts as a raise; equal or lower uses
                // "sales.price-change". For example, list 10.000 and typed 12.000 checks
                // "sales.price-raise".
                var raise = value > (Line?.ListPrice ?? 0m);
                // The reason shown names the line and the formatted new price; when this is not
                // allowed the method returns without setting an error.
                var (allowed, authorizationId) = await Supervisor.EnsureAsync(raise ? "sales.price-raise" : "sales.price-change", $"{(raise ? "Subir" : "Bajar")} el precio de {Line?.Name} a {PosState.Money(value)}", null);
                if (!allowed) return;
                ok = await State.SetPriceAsync(value, authorizationId);
                break;
            default:
                // Reached by the discount modes; an amount is converted to a percent only to
                // decide whether authorization is needed.
                var percent = PercentOf(value);
                Guid? auth = null;
                // Authorization is asked when the cashier lacks the discount permission or exceeds
                // the limit; a percent exactly at the limit passes. For example, with a limit of
                // 10 and 15.000 off a gross of 100.000, the discount is 15 %, so it is asked.
                if (!Session.Has("sales.discount") || percent > (Session.Current?.MaxDiscountPercent ?? 0m))
                {
                    var authorization = await Supervisor.AskAsync("sales.discount",
                        Session.Has("sales.discount")
                            ? $"Descuento de {percent:0.##} % (su límite es {Session.Current?.MaxDiscountPercent:0.##} %)"
                            : $"Descuento de {percent:0.##} %", null);
                    // A null answer means no authorization, and the panel stays open.
                    if (authorization is null) return;
                    auth = authorization.AuthorizationId;
                }
                // The typed value and the current tab are sent unchanged, with the authorization
                // id or null.
                ok = Mode == LinePromptMode.LineDiscount
                    ? await State.SetLineDiscountAsync(_type, value, auth)
                    : await State.SetTotalDiscountAsync(_type, value, auth);
                break;
        }

        if (ok) State.Close();
    }

    /// <summary>Toma el peso de la balanza y cierra el panel.</summary>
    private async Task WeighAsync()
    {
        // Closes only when the scale read succeeded.
        if (await State.WeighSelectedAsync()) State.Close();
    }

    private async Task RemoveDiscountAsync()
    {
        // Removal sends type None with value 0 and no authorization id, so no supervisor check is
        // made.
        var ok = Mode == LinePromptMode.LineDiscount
            ? await State.SetLineDiscountAsync(DiscountType.None, 0, null)
            : await State.SetTotalDiscountAsync(DiscountType.None, 0, null);
        if (ok) State.Close();
    }

    private decimal PercentOf(decimal value)
    {
        // Percent entries are already percents.
        if (_type == DiscountType.Percent) return value;
        var basis = Mode == LinePromptMode.LineDiscount ? Line?.Gross : State.Draft?.Gross;
        // Worked case: 15.000 against a gross of 120.000 gives 12.5; a missing or zero gross gives
        // 0.
        return basis is null or 0 ? 0 : Math.Round(value * 100 / basis.Value, 2);
    }

    /// <summary>
    /// Draws a PosModal whose close action is State.Close, with the prompt as its body and the
    /// action buttons as its footer; the integer arguments are render sequence numbers and must
    /// stay unique and stable.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PosModal>(0);
        __builder.AddComponentParameter(1, "Title", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Title));
        __builder.AddComponentParameter(2, "Subtitle", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Subtitle));
        __builder.AddComponentParameter(3, "OnClose", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, State.Close)));
        __builder.AddAttribute(4, "ChildContent", (RenderFragment)((__builder2) =>
        {
            // Switching tabs changes only _type, so the digits already typed are read again as a
            // percent or as an amount.
            if (Mode is LinePromptMode.LineDiscount or LinePromptMode.TotalDiscount)
            {
                __builder2.OpenElement(5, "div");
                __builder2.AddAttribute(6, "class", "pay-tabs");
                __builder2.OpenElement(7, "button");
                __builder2.AddAttribute(8, "type", "button");
                __builder2.AddAttribute(9, "class", _type == DiscountType.Percent ? "active" : "");
                __builder2.AddAttribute(10, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => _type = DiscountType.Percent));
                __builder2.AddContent(11, "Porcentaje %");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(12, "\r\n                ");
                __builder2.OpenElement(13, "button");
                __builder2.AddAttribute(14, "type", "button");
                __builder2.AddAttribute(15, "class", _type == DiscountType.Amount ? "active" : "");
                __builder2.AddAttribute(16, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => _type = DiscountType.Amount));
                __builder2.AddContent(17, "Valor $");
                __builder2.CloseElement();
                __builder2.CloseElement();
            }

            __builder2.OpenElement(18, "label");
            __builder2.AddAttribute(19, "class", "pos-field");
            __builder2.OpenElement(20, "span");
            __builder2.AddContent(21, Label);
            __builder2.CloseElement();
            __builder2.AddMarkupContent(22, "\r\n            ");
            __builder2.OpenElement(23, "input");
            __builder2.AddAttribute(24, "id", "pos-prompt");
            // The nx-amount class is added only when IsAmount is true.
            __builder2.AddAttribute(25, "class", "nx-no-enter pos-input big " + (IsAmount ? "nx-amount" : ""));
            __builder2.AddAttribute(26, "inputmode", "decimal");
            __builder2.AddAttribute(27, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
            __builder2.AddAttribute(28, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_value));
            // Updates _value on every keystroke, so pressing Enter applies the latest text.
            __builder2.AddAttribute(29, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<string>(this, __value => _value = __value, _value));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.CloseElement();
            __builder2.CloseElement();
            // Hint is evaluated once per render and drawn only when it has text.
            var hint = Hint;
            if (hint is not null)
            {
                __builder2.OpenElement(30, "div");
                __builder2.AddAttribute(31, "class", "pos-hint");
                __builder2.AddContent(32, hint);
                __builder2.CloseElement();
            }

            // The list-price picker appears only when changing the price of a line that does not
            // ask its price.
            if (Mode == LinePromptMode.Price && Line is { AsksPrice: false })
            {
                __builder2.OpenComponent<PosListPrices>(33);
                __builder2.AddComponentParameter(34, "Load", new Func<Task<IReadOnlyList<ListPriceDto>>>(State.SelectedLineListPricesAsync));
                // The current text is parsed the same way as an amount, so the matching list price
                // shows as selected; unparsable text selects nothing.
                __builder2.AddComponentParameter(35, "Selected", PosState.TryParseNumber(_value.Replace(".", ""), out var _sel) ? _sel : (decimal?)null);
                __builder2.AddComponentParameter(36, "OnPick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<decimal>(this, i => _value = PosState.Amount(i)));
                __builder2.CloseComponent();
            }

            // Shown only for percent discounts.
            if (IsPercent)
            {
                __builder2.OpenElement(37, "div");
                __builder2.AddAttribute(38, "class", "pay2-quick prompt-quick");
                foreach (var p in QuickPercents)
                {
                    __builder2.OpenElement(39, "button");
                    __builder2.AddAttribute(40, "type", "button");
                    __builder2.AddAttribute(41, "class", _value == p.ToString() ? "on" : "");
                    __builder2.AddAttribute(42, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => _value = p.ToString()));
                    __builder2.AddContent(43, p);
                    __builder2.AddContent(44, " %");
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
            }

            __builder2.OpenElement(45, "div");
            __builder2.AddAttribute(46, "class", "prompt-pad");
            __builder2.OpenComponent<NumPad>(47);
            __builder2.AddComponentParameter(48, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_value));
            // Amount keystrokes from the pad are passed through AmountText, while other modes keep
            // the text as typed.
            __builder2.AddComponentParameter(49, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, v => _value = IsAmount ? PosState.AmountText(v) : v)));
            __builder2.AddComponentParameter(50, "AllowDecimal", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(!IsAmount));
            __builder2.AddComponentParameter(51, "Target", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("#pos-prompt"));
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }));
        __builder.AddAttribute(52, "Footer", (RenderFragment)((__builder2) =>
        {
            // Removing is offered in both discount modes, whatever is typed.
            if (Mode is LinePromptMode.LineDiscount or LinePromptMode.TotalDiscount)
            {
                __builder2.OpenElement(53, "button");
                __builder2.AddAttribute(54, "type", "button");
                __builder2.AddAttribute(55, "class", "pos-secondary");
                __builder2.AddAttribute(56, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, RemoveDiscountAsync));
                __builder2.AddContent(57, "Quitar descuento");
                __builder2.CloseElement();
            }

            // Weighing is offered only in the quantity prompt when PosState says the selected line
            // can be weighed, and it is disabled while PosState is busy.
            if (Mode == LinePromptMode.Quantity && State.CanWeighSelected)
            {
                __builder2.OpenElement(58, "button");
                __builder2.AddAttribute(59, "type", "button");
                __builder2.AddAttribute(60, "class", "pos-secondary");
                __builder2.AddAttribute(61, "disabled", State.Busy);
                __builder2.AddAttribute(62, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, WeighAsync));
                __builder2.AddAttribute(63, "title", "Toma el peso de la balanza (Ctrl+P)");
                __builder2.AddContent(64, "Leer la balanza");
                __builder2.CloseElement();
            }

            // Runs the same ApplyAsync as the Enter key, and is disabled while PosState is busy so
            // a second apply cannot start.
            __builder2.OpenElement(65, "button");
            __builder2.AddAttribute(66, "type", "button");
            __builder2.AddAttribute(67, "class", "pos-primary");
            __builder2.AddAttribute(68, "disabled", State.Busy);
            __builder2.AddAttribute(69, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, ApplyAsync));
            __builder2.AddContent(70, "Aplicar ");
            __builder2.AddMarkupContent(71, "<kbd>Enter</kbd>");
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }
}
