/*
 * Builds a MudBlazor confirmation dialog in code, with an icon, a title, an optional message and
 * up to three buttons, and reports the choice through the cascaded dialog instance. Tone picks the
 * icon markup, the confirm button's color and an extra CSS class on the dialog. Yes closes with
 * Ok(true) and No closes with Ok(false). Cancel closes as canceled, so a caller can tell the three
 * choices apart.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Lanverex.UI.Shared;

public class ConfirmDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the dialog host as a cascading value. The null! initializer only silences
    /// nullability, so the button callbacks need the component to be shown through a dialog
    /// service.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public string Title { get; set; } = string.Empty;
    [Parameter] public string? Message { get; set; }
    /// <summary>
    /// When this holds non-whitespace text it is rendered in place of Message.
    /// </summary>
    [Parameter] public MarkupString? Markup { get; set; }
    [Parameter] public string YesText { get; set; } = "Aceptar";
    /// <summary>
    /// Null hides the No button. An empty string still renders the button, with no label.
    /// CancelText below follows the same rule.
    /// </summary>
    [Parameter] public string? NoText { get; set; }
    [Parameter] public string? CancelText { get; set; }
    /// <summary>
    /// Besides choosing icon and button color, its name lowercased is appended as a CSS class, so
    /// Danger gives "nx-confirm danger".
    /// </summary>
    [Parameter] public ConfirmTone Tone { get; set; }

    /// <summary>
    /// SVG markup handed to MudIcon's Icon parameter. Any tone other than Danger, Error or Info
    /// falls to the last arm.
    /// </summary>
    private string IconFor => Tone switch
    {
        ConfirmTone.Danger =>
            "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><path d=\"M6,19c0,1.1,0.9,2,2,2h8c1.1,0,2-0.9,2-2V7H6V19z M9.17,12.59c-0.39-0.39-0.39-1.02,0-1.41c0.39-0.39,1.02-0.39,1.41,0 L12,12.59l1.41-1.41c0.39-0.39,1.02-0.39,1.41,0s0.39,1.02,0,1.41L13.41,14l1.41,1.41c0.39,0.39,0.39,1.02,0,1.41 s-1.02,0.39-1.41,0L12,15.41l-1.41,1.41c-0.39,0.39-1.02,0.39-1.41,0c-0.39-0.39-0.39-1.02,0-1.41L10.59,14L9.17,12.59z M18,4h-2.5 l-0.71-0.71C14.61,3.11,14.35,3,14.09,3H9.91c-0.26,0-0.52,0.11-0.7,0.29L8.5,4H6C5.45,4,5,4.45,5,5s0.45,1,1,1h12 c0.55,0,1-0.45,1-1S18.55,4,18,4z\"/></g>",
        ConfirmTone.Error => "<path d=\"M12 7c.55 0 1 .45 1 1v4c0 .55-.45 1-1 1s-1-.45-1-1V8c0-.55.45-1 1-1zm-.01-5C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8zm1-3h-2v-2h2v2z\"/>",
        ConfirmTone.Info => "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 15c-.55 0-1-.45-1-1v-4c0-.55.45-1 1-1s1 .45 1 1v4c0 .55-.45 1-1 1zm1-8h-2V7h2v2z\"/>",
        _ =>
            "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8zm-1-4h2v2h-2zm1.61-9.96c-2.06-.3-3.88.97-4.43 2.79-.18.58.26 1.17.87 1.17h.2c.41 0 .74-.29.88-.67.32-.89 1.27-1.5 2.3-1.28.95.2 1.65 1.130 1.57 2.1-.1 1.34-1.62 1.63-2.45 2.88 0 .01-.01.01-.01.02-.01.02-.02.03-.03.05-.09.15-.18.32-.25.5-.01.03-.03.05-.04.08-.01.02-.01.04-.02.07-.12.34-.2.75-.2 1.25h2c0-.42.11-.77.28-1.07.02-.03.03-.06.05-.09.08-.14.18-.27.28-.39.01-.01.02-.03.03-.04.1-.12.21-.23.33-.34.96-.91 2.26-1.65 1.99-3.56-.24-1.74-1.61-3.210-3.35-3.47z\"/>"
    };

    /// <summary>
    /// Danger and Error share the error color, and every other tone uses primary.
    /// </summary>
    private Color ButtonColor => Tone switch
    {
        ConfirmTone.Danger => Color.Error,
        ConfirmTone.Error => Color.Error,
        _ => Color.Primary
    };

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer's diff can match frames across renders.
    /// Each branch keeps its own numbers, so showing or hiding one block does not shift the others.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "nx-confirm " + Tone.ToString().ToLowerInvariant());
        // The two dialog slots are passed as RenderFragment delegates, which MudDialog invokes
        // with its own builder.
        builder.AddAttribute(2, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(3, "div");
            content.AddAttribute(4, "class", "nx-confirm-body");
            content.OpenElement(5, "div");
            content.AddAttribute(6, "class", "nx-confirm-icon");
            content.OpenComponent<MudIcon>(7);
            content.AddComponentParameter(8, "Icon", IconFor);
            content.CloseComponent();
            content.CloseElement();
            content.AddMarkupContent(9, "\n            ");
            content.OpenElement(10, "div");
            content.AddAttribute(11, "class", "nx-confirm-text");
            content.OpenElement(12, "h2");
            content.AddContent(13, Title);
            content.CloseElement();
            // Markup wins only if it is non-blank. A blank Markup falls through to Message, and if
            // both are blank only the title is shown.
            if (Markup is { } markup && !string.IsNullOrWhiteSpace(markup.Value))
            {
                content.OpenElement(14, "div");
                content.AddAttribute(15, "class", "nx-confirm-message");
                // A MarkupString is inserted as raw HTML, whereas Message in the branch below is
                // written as encoded text.
                content.AddContent(16, markup);
                content.CloseElement();
            }
            else if (!string.IsNullOrWhiteSpace(Message))
            {
                content.OpenElement(17, "p");
                content.AddAttribute(18, "class", "nx-confirm-message");
                content.AddContent(19, Message);
                content.CloseElement();
            }
            // Closes the nx-confirm-text div and then the nx-confirm-body div, in reverse order of
            // opening.
            content.CloseElement();
            content.CloseElement();
        }));
        builder.AddAttribute(20, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenElement(21, "div");
            actions.AddAttribute(22, "class", "nx-confirm-actions");
            // Read into a local so the label lambda captures the value seen during this render.
            var cancel = CancelText;
            if (cancel is not null)
            {
                actions.OpenComponent<MudButton>(23);
                actions.AddComponentParameter(24, "Variant", Variant.Text);
                // Cancel yields a result marked Canceled with no data, which differs from the
                // explicit No result.
                actions.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
                actions.AddAttribute(26, "ChildContent", (RenderFragment)(child => child.AddContent(27, cancel)));
                actions.CloseComponent();
            }
            var no = NoText;
            if (no is not null)
            {
                actions.OpenComponent<MudButton>(28);
                actions.AddComponentParameter(29, "Variant", Variant.Outlined);
                // No closes with a non-canceled result whose data is false.
                actions.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close(DialogResult.Ok(false))));
                actions.AddAttribute(31, "ChildContent", (RenderFragment)(child => child.AddContent(32, no)));
                actions.CloseComponent();
            }
            // The confirm button always renders, and it is the only button whose color follows
            // Tone.
            actions.OpenComponent<MudButton>(33);
            actions.AddComponentParameter(34, "Variant", Variant.Filled);
            actions.AddComponentParameter(35, "DropShadow", false);
            actions.AddComponentParameter(36, "Color", ButtonColor);
            actions.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close(DialogResult.Ok(true))));
            actions.AddAttribute(38, "ChildContent", (RenderFragment)(child => child.AddContent(39, YesText)));
            actions.CloseComponent();
            actions.CloseElement();
        }));
        // Closes the MudDialog opened at the top, after both slots are attached.
        builder.CloseComponent();
    }
}
