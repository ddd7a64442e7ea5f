/*
 * Shows a MudBlazor dialog that asks the user for a reason, with an optional message above a text
 * field and two buttons. Each edit in the field is stored in the component's reason text, which
 * also decides whether the confirm button is enabled. "Volver" cancels the dialog instance. The
 * confirm button closes it with an OK result holding the trimmed reason.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Lanverex.UI.Shared;

public class ReasonDialog : ComponentBase
{
    /// <summary>
    /// Comes from the enclosing dialog and is used only by the two button handlers to cancel or
    /// close.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public string? Message { get; set; }
    [Parameter] public string ActionText { get; set; } = "Anular";

    /// <summary>
    /// Starts empty, so the confirm button is disabled on first render.
    /// </summary>
    private string _reason = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed literals so the renderer can match frames between
        // renders; computing or reusing them would break diffing.
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            if (Message != null)
            {
                content.OpenComponent<MudText>(2);
                content.AddComponentParameter(3, "Typo", Typo.body2);
                content.AddComponentParameter(4, "Class", "mb-3");
                content.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, Message)));
                content.CloseComponent();
            }

            content.OpenComponent<MudTextField<string>>(7);
            content.AddComponentParameter(8, "Variant", Variant.Outlined);
            content.AddComponentParameter(9, "Margin", Margin.Dense);
            content.AddComponentParameter(10, "Label", "Motivo");
            content.AddComponentParameter(11, "AutoFocus", true);
            content.AddComponentParameter(12, "Lines", 2);
            content.AddComponentParameter(13, "MaxLength", 200);
            // Immediate sends the value on each keystroke, and the callback tied to this component
            // re-renders it, so the button's disabled state follows the typing.
            content.AddComponentParameter(14, "Immediate", true);
            content.AddComponentParameter(15, "Value", _reason);
            content.AddComponentParameter(16, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _reason = value));
            content.CloseComponent();
        }));
        builder.AddAttribute(17, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(18);
            actions.AddComponentParameter(19, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, "Volver")));
            actions.CloseComponent();
            actions.AddMarkupContent(22, "\r\n        ");
            actions.OpenComponent<MudButton>(23);
            actions.AddComponentParameter(24, "Variant", Variant.Filled);
            actions.AddComponentParameter(25, "Color", Color.Error);
            // Whitespace-only input such as "   " keeps the button disabled, so the trimmed result
            // below is never empty.
            actions.AddComponentParameter(26, "Disabled", string.IsNullOrWhiteSpace(_reason));
            actions.AddComponentParameter(27, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close(DialogResult.Ok(_reason.Trim()))));
            actions.AddAttribute(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, ActionText)));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
