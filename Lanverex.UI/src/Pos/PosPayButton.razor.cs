/*
 * Renders the pay button as a single HTML button holding a caption, an optional shortcut badge,
 * the amount formatted by PosState.Money and optional secondary text. Clicks are forwarded to the
 * OnClick callback. The component keeps no state of its own, so every render reflects the current
 * parameters.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
namespace Lanverex.UI.Pos;

/// <summary>Cobrar on the right of the Pos</summary>
public class PosPayButton : ComponentBase
{
    /// <summary>Caption of the button</summary>
    [Parameter] public string Label { get; set; } = "Cobrar";

    /// <summary>Amount shown in big, formatted as money</summary>
    [Parameter] public decimal Amount { get; set; }

    /// <summary>Shortcut</summary>
    [Parameter] public string? Key { get; set; } = "F9";

    /// <summary>Optional small text under the amount</summary>
    [Parameter] public string? Secondary { get; set; }

    /// <summary>Disables the button</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>Raised when the button is clicked</summary>
    [Parameter] public EventCallback OnClick { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "pos-pay");
        // A false value makes Blazor leave the disabled attribute out entirely.
        builder.AddAttribute(3, "disabled", Disabled);
        // Wraps the parameterless OnClick so it can be bound to the mouse event; the event
        // arguments are not passed on.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "lbl");
        builder.AddContent(7, Label);
        // Key defaults to "F9", so a caller must pass null to hide the badge. The badge is only a
        // label; no key is handled here.
        if (Key is not null)
        {
            builder.OpenElement(8, "kbd");
            builder.AddContent(9, Key);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "amt");
        builder.AddContent(12, PosState.Money(Amount));
        // The small reference text is placed inside the amount span, under the amount.
        if (Secondary is not null)
        {
            builder.OpenElement(13, "small");
            builder.AddAttribute(14, "class", "pos-pay-ref");
            builder.AddContent(15, Secondary);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
