/*
 * Lets the user pick a waiter for a table inside a MudBlazor dialog, checking a PIN against the
 * server when one is needed. While `_chosen` is null the content lists the waiters; choosing one
 * that needs a PIN stores it in `_chosen`, and the next render swaps the list for a keypad. Keypad
 * clicks and physical keys both go through `Digit`, `Back` and `VerifyAsync`, which share `_pin`,
 * `_error` and `_busy`. The dialog closes with a `Picked` result in one of three cases: a direct
 * pick, the "none" button, or a PIN accepted by `WaitersApi`. Cancel closes it without a result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>
/// Picker del mesero al seleccionar una mesa: el mesero escribe su PIN y, si
/// coincide, queda elegido. Con <see cref="RequirePin"/> desactivado, o para
/// meseros sin PIN, basta con tocarlo.
/// </summary>
public class WaiterPickerDialog : ComponentBase
{
    /// <summary>
    /// Inline SVG markup passed as the `Icon` parameter of `MudIcon`, so no icon package is needed.
    /// </summary>
    private const string PersonIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm0 2c-2.67 0-8 1.34-8 4v1c0 .55.45 1 1 1h14c.55 0 1-.45 1-1v-1c0-2.66-5.33-4-8-4z\"/>";
    private const string LockIcon = "<g fill=\"none\"><path d=\"M0 0h24v24H0V0z\"/><path d=\"M0 0h24v24H0V0z\" opacity=\".87\"/></g><path d=\"M18 8h-1V6c0-2.76-2.24-5-5-5S7 3.24 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm-6 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zM9 8V6c0-1.66 1.34-3 3-3s3 1.34 3 3v2H9z\"/>";
    private const string PersonOffIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><g><path d=\"M8.65,5.82C9.36,4.72,10.6,4,12,4c2.21,0,4,1.79,4,4c0,1.4-0.72,2.64-1.82,3.35L8.65,5.82z M20,17.17 c-0.02-1.1-0.63-2.11-1.61-2.62c-0.54-0.28-1.13-0.54-1.77-0.76L20,17.17z M20.49,20.49L3.51,3.51c-0.39-0.39-1.02-0.39-1.41,0l0,0 c-0.39,0.39-0.39,1.02,0,1.41l8.18,8.18c-1.82,0.23-3.41,0.8-4.7,1.46C4.6,15.08,4,16.11,4,17.22L4,20h13.17l1.9,1.9 c0.39,0.39,1.02,0.39,1.41,0l0,0C20.88,21.51,20.88,20.88,20.49,20.49z\"/></g>";
    private const string BackspaceIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M22 3H7c-.69 0-1.23.35-1.59.88L.37 11.45c-.22.34-.22.77 0 1.11l5.04 7.56c.36.52.9.88 1.59.88h15c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-3.7 13.3c-.39.39-1.020.39-1.41 0L14 13.41l-2.89 2.89c-.39.39-1.02.39-1.41 0-.39-.39-.39-1.02 0-1.41L12.59 12 9.7 9.11c-.39-.39-.39-1.02 0-1.41.39-.39 1.02-.39 1.41 0L14 10.59l2.89-2.89c.39-.39 1.02-.39 1.41 0 .39.39.39 1.02 0 1.41L15.41 12l2.89 2.89c.38.38.38 1.02 0 1.41z\"/>";
    private const string CheckIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9 16.17L5.53 12.7c-.39-.39-1.02-.39-1.41 0-.39.39-.39 1.02 0 1.41l4.18 4.18c.39.39 1.02.39 1.41 0L20.29 7.71c.39-.39.39-1.02 0-1.41-.39-.39-1.02-.39-1.41 0L9 16.17z\"/>";

    /// <summary>
    /// Keys 1 to 9 in keypad order; the bottom row (backspace, 0, confirm) is built separately
    /// after this loop.
    /// </summary>
    private static readonly string[] Digits = { "1", "2", "3", "4", "5", "6", "7", "8", "9" };

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private IWaitersClient WaitersApi { get; set; } = null!;

    /// <summary>
    /// Defaults to an empty array, so `Count` and the loop still work if the caller leaves it
    /// unset.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<WaiterOptionDto> Waiters { get; set; } = Array.Empty<WaiterOptionDto>();
    [Parameter] public bool AllowNone { get; set; }
    /// <summary>Si es falso, tocar al mesero basta. Si es true, los meseros
    /// con PIN deben escribirlo.</summary>
    [Parameter] public bool RequirePin { get; set; }
    /// <summary>Mesero actual de la cuenta; se muestra resaltado en la lista.</summary>
    [Parameter] public Guid? CurrentId { get; set; }

    /// <summary>Mesero elegido (null = sin mesero) y el PIN, cuando hizo falta verificarlo.</summary>
    public sealed record Picked(WaiterOptionDto? Waiter, string? Pin);

    /// <summary>
    /// Null shows the waiter list; non-null shows the PIN pad for this waiter. It is set only by
    /// `ChooseAsync` and cleared by the "Otro mesero" action.
    /// </summary>
    private WaiterOptionDto? _chosen;
    /// <summary>
    /// Digits typed so far, from 0 to 6 characters long; `Digit` enforces the cap.
    /// </summary>
    private string _pin = string.Empty;
    /// <summary>
    /// Shown by `ErrorNotice` in both views. It is cleared when a waiter is chosen, a digit is
    /// typed or another waiter is requested.
    /// </summary>
    private string? _error;
    /// <summary>
    /// True while the PIN check is in flight; it disables confirm by button and by Enter.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// One-shot flag set in `ChooseAsync` and consumed by `OnAfterRenderAsync` to focus the PIN
    /// panel once.
    /// </summary>
    private bool _focusPin;
    private ElementReference _pinBox;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        if (_chosen is null) RenderWaiterList(b);
        else RenderPinPad(b, _chosen);

        // Rendered after whichever view is active. Sequence numbers from 100 keep it apart from
        // the list's 10–34 and the pad's 40–82, so the diff never matches it to their frames.
        b.OpenComponent<ErrorNotice>(100);
        b.AddComponentParameter(101, "Message", _error);
        b.CloseComponent();
    }

    private void RenderWaiterList(RenderTreeBuilder b)
    {
        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "nx-waiter-pick");
        // Each button reuses sequence numbers 12–23; Blazor tolerates repeated numbers inside a
        // loop.
        foreach (var waiter in Waiters)
        {
            b.OpenElement(12, "button");
            b.AddAttribute(13, "type", "button");
            // Marks the waiter whose `Id` equals `CurrentId` with class "on"; with `CurrentId`
            // null no button matches.
            b.AddAttribute(14, "class", waiter.Id == CurrentId ? "on" : "");
            b.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseAsync(waiter)));
            b.OpenComponent<MudIcon>(16);
            b.AddComponentParameter(17, "Icon", PersonIcon);
            b.CloseComponent();
            b.OpenElement(18, "span");
            b.AddContent(19, waiter.Name);
            b.CloseElement();
            // The lock shows only when tapping will actually lead to the PIN pad, the same test
            // `ChooseAsync` uses.
            if (RequirePin && waiter.HasPin)
            {
                b.OpenComponent<MudIcon>(20);
                b.AddComponentParameter(21, "Icon", LockIcon);
                b.AddComponentParameter(22, "Size", Size.Small);
                b.AddComponentParameter(23, "Class", "nx-waiter-lock");
                b.CloseComponent();
            }
            b.CloseElement();
        }

        if (AllowNone)
        {
            b.OpenElement(24, "button");
            b.AddAttribute(25, "type", "button");
            b.AddAttribute(26, "class", "none");
            // Picking "none" closes at once with both fields null and never asks for a PIN.
            b.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => MudDialog.Close(DialogResult.Ok(new Picked(null, null)))));
            b.OpenComponent<MudIcon>(28);
            b.AddComponentParameter(29, "Icon", PersonOffIcon);
            b.CloseComponent();
            b.AddMarkupContent(30, "<span>Sin mesero</span>");
            b.CloseElement();
        }
        b.CloseElement();

        // Shown below the button container, which may still hold the "Sin mesero" button when
        // `AllowNone` is set.
        if (Waiters.Count == 0)
        {
            b.OpenComponent<MudText>(31);
            b.AddComponentParameter(32, "Class", "nx-text-muted");
            b.AddAttribute(33, "ChildContent", (RenderFragment)(c =>
                c.AddMarkupContent(34, "No hay meseros activos en esta sede. Créelos en Restaurante › Meseros.")));
            b.CloseComponent();
        }
    }

    private void RenderPinPad(RenderTreeBuilder b, WaiterOptionDto chosen)
    {
        b.OpenElement(40, "div");
        b.AddAttribute(41, "class", "nx-waiter-pin");
        // Tabindex 0 lets the div take focus, so its keydown handler receives physical key
        // presses.
        b.AddAttribute(42, "tabindex", "0");
        b.AddAttribute(43, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, PinKeyAsync));
        b.AddElementReferenceCapture(44, r => _pinBox = r);

        b.OpenElement(45, "span");
        b.AddAttribute(46, "class", "nx-guests-q");
        b.AddContent(47, chosen.Name);
        b.AddContent(48, ", escriba su PIN");
        b.CloseElement();

        b.OpenElement(49, "div");
        b.AddAttribute(50, "class", "nx-waiter-pin-dots");
        // Draws at least four dots and grows with the PIN. For example, "12" gives four dots with
        // the first two on, and "123456" gives six dots, all on.
        for (var i = 0; i < Math.Max(4, _pin.Length); i++)
        {
            b.OpenElement(51, "span");
            b.AddAttribute(52, "class", i < _pin.Length ? "on" : "");
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(53, "div");
        b.AddAttribute(54, "class", "nx-waiter-pin-keys");
        foreach (var digit in Digits)
        {
            b.OpenElement(55, "button");
            b.AddAttribute(56, "type", "button");
            // Tabindex -1 keeps keypad buttons out of the tab order; focus stays on the panel that
            // handles the keyboard.
            b.AddAttribute(57, "tabindex", "-1");
            b.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Digit(digit)));
            b.AddContent(59, digit);
            b.CloseElement();
        }

        b.OpenElement(60, "button");
        b.AddAttribute(61, "type", "button");
        b.AddAttribute(62, "tabindex", "-1");
        b.AddAttribute(63, "aria-label", "Borrar");
        b.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Back));
        b.OpenComponent<MudIcon>(65);
        b.AddComponentParameter(66, "Icon", BackspaceIcon);
        b.AddComponentParameter(67, "Size", Size.Small);
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(68, "button");
        b.AddAttribute(69, "type", "button");
        b.AddAttribute(70, "tabindex", "-1");
        b.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Digit("0")));
        b.AddContent(72, "0");
        b.CloseElement();

        b.OpenElement(73, "button");
        b.AddAttribute(74, "type", "button");
        b.AddAttribute(75, "tabindex", "-1");
        b.AddAttribute(76, "class", "ok");
        b.AddAttribute(77, "aria-label", "Entrar");
        // Confirm needs at least 4 digits and no pending check. With "123" it stays disabled; with
        // "1234" it enables.
        b.AddAttribute(78, "disabled", _busy || _pin.Length < 4);
        b.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VerifyAsync));
        b.OpenComponent<MudIcon>(80);
        b.AddComponentParameter(81, "Icon", CheckIcon);
        b.AddComponentParameter(82, "Size", Size.Small);
        b.CloseComponent();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        if (_chosen is not null)
        {
            b.OpenComponent<MudButton>(110);
            // Goes back to the waiter list, discarding the typed PIN and any error for the
            // previous waiter.
            b.AddComponentParameter(111, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _chosen = null;
                _pin = string.Empty;
                _error = null;
            }));
            b.AddAttribute(112, "ChildContent", (RenderFragment)(c => c.AddContent(113, "Otro mesero")));
            b.CloseComponent();
        }

        b.OpenComponent<MudButton>(114);
        b.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddAttribute(116, "ChildContent", (RenderFragment)(c => c.AddContent(117, "Cancelar")));
        b.CloseComponent();
    }

    private void ChooseAsync(WaiterOptionDto waiter)
    {
        // No PIN step when PINs are off or this waiter has none; the dialog closes with the waiter
        // and a null `Pin`.
        if (!RequirePin || !waiter.HasPin)
        {
            MudDialog.Close(DialogResult.Ok(new Picked(waiter, null)));
            return;
        }

        _chosen = waiter;
        _pin = string.Empty;
        _error = null;
        // `_pinBox` is not captured until the pad renders, so focusing waits for
        // `OnAfterRenderAsync`.
        _focusPin = true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag is cleared before awaiting, so later renders do not steal focus back to the
        // panel.
        if (!_focusPin) return;
        _focusPin = false;
        // Enfoca el panel del PIN para que funcione el teclado físico. El try
        // protege si el elemento ya no existe al llegar el foco.
        try { await _pinBox.FocusAsync(); }
        catch (InvalidOperationException) { /* componente ya desmontado */ }
    }

    private void Digit(string d)
    {
        // Digits past the sixth are dropped, but the error is cleared on every press either way.
        if (_pin.Length < 6) _pin += d;
        _error = null;
    }

    private void Back()
    {
        // Removes the last digit ("123" becomes "12"); on an empty PIN it does nothing.
        if (_pin.Length > 0) _pin = _pin[..^1];
    }

    /// <summary>Atajo del teclado físico: dígitos para teclear, retroceso para
    /// borrar y Enter para confirmar, sin tocar la pantalla.</summary>
    private async Task PinKeyAsync(KeyboardEventArgs e)
    {
        // Only single-character ASCII digit keys count, so names like "Shift" or non-ASCII digits
        // are ignored. Enter repeats the confirm button's guard, because keys bypass its
        // `disabled` attribute.
        if (e.Key.Length == 1 && char.IsAsciiDigit(e.Key[0])) Digit(e.Key);
        else if (e.Key == "Backspace") Back();
        else if (e.Key == "Enter" && !_busy && _pin.Length >= 4) await VerifyAsync();
    }

    private async Task VerifyAsync()
    {
        // Guards against a call arriving after the user has gone back to the list.
        if (_chosen is null) return;

        _busy = true;
        try
        {
            var verified = await WaitersApi.VerifyWaiterPinAsync(_chosen.Id, new VerifyWaiterPinRequest(_pin));
            // The result carries the waiter object returned by the server, not `_chosen`, together
            // with the PIN that passed.
            MudDialog.Close(DialogResult.Ok(new Picked(verified, _pin)));
        }
        catch (ApiException ex)
        {
            // On a rejected PIN, the API message is shown and the PIN is cleared so the user
            // starts over; other exception types are not caught here.
            _error = ex.Message;
            _pin = string.Empty;
        }
        finally { _busy = false; }
    }
}
