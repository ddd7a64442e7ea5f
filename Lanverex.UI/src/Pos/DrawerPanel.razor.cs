/*
 * Lets the cashier open the cash drawer without a sale: a modal asks for a reason, the reason goes
 * to Supervisor.EnsureAsync for approval, and only an approved request reaches
 * State.OpenDrawerAsync with the reason and the approver. The reason field is bound to _reason on
 * each keystroke. Both the footer button's disabled state and OpenAsync read _reason, and Enter in
 * the field and a click on the button both lead to the same OpenAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pos;

/// <summary>Abrir el cajón sin venta, con su motivo y la supervisión de quién lo autoriza.</summary>
public class DrawerPanel : ComponentBase
{
    /// <summary>
    /// Starts empty, so the button stays disabled and OpenAsync returns early until something other
    /// than whitespace is typed.
    /// </summary>
    private string _reason = string.Empty;

    [Inject] private PosJs Js { get; set; } = default!;
    [Inject] private SupervisorPrompt Supervisor { get; set; } = default!;
    [Inject] private PosState State { get; set; } = default!;

    /// <summary>
    /// The focus call runs only on the first render, so re-renders caused by typing do not repeat
    /// it.
    /// </summary>
    protected override Task OnAfterRenderAsync(bool firstRender) =>
        firstRender ? Js.FocusAsync("#pos-drawer") : Task.CompletedTask;

    private async Task OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await OpenAsync();
    }

    private async Task OpenAsync()
    {
        // Checked here as well as in the button's disabled state because the Enter key path calls
        // OpenAsync without going through the button.
        if (string.IsNullOrWhiteSpace(_reason)) return;
        var (ok, approver) = await Supervisor.EnsureAsync(
            "drawer.open-no-sale", $"Abrir cajón sin venta: {_reason}", _reason);
        if (!ok) return;
        // State.Close is called only when OpenDrawerAsync returns true; when it returns false or
        // approval is declined, the typed reason stays for another try.
        if (await State.OpenDrawerAsync(_reason, approver)) State.Close();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosModal>(0);
        builder.AddComponentParameter(1, "Title", "Abrir cajón sin venta");
        builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, State.Close));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(4, "label");
            body.AddAttribute(5, "class", "pos-field");
            body.AddMarkupContent(6, "<span>Motivo</span>\r\n            ");
            body.OpenElement(7, "input");
            body.AddAttribute(8, "id", "pos-drawer");
            body.AddAttribute(9, "class", "nx-no-enter pos-input");
            body.AddAttribute(10, "maxlength", "200");
            body.AddAttribute(11, "placeholder", "Ej. cambio de billete");
            body.AddAttribute(12, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
            body.AddAttribute(13, "value", BindConverter.FormatValue(_reason));
            // Binds on oninput rather than onchange, so _reason and the button's disabled check
            // follow each keystroke.
            body.AddAttribute(14, "oninput", EventCallback.Factory.CreateBinder(this, value => _reason = value, _reason));
            body.SetUpdatesAttributeName("value");
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(15, "\r\n        ");
            body.AddMarkupContent(16, "<div class=\"pos-hint\">Queda registrado en la bitácora con su usuario y quién autorizó.</div>");
        }));
        builder.AddAttribute(17, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenElement(18, "button");
            footer.AddAttribute(19, "type", "button");
            footer.AddAttribute(20, "class", "pos-primary");
            footer.AddAttribute(21, "disabled", State.Busy || string.IsNullOrWhiteSpace(_reason));
            footer.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAsync));
            footer.AddMarkupContent(23, "Abrir cajón ");
            footer.AddMarkupContent(24, "<kbd>Enter</kbd>");
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }
}
