/*
 * Shows the reservations board inside a MudBlazor dialog and hands back whether the board reported
 * any change. The board's OnChanged callback sets a flag, and the close button passes that flag to
 * the dialog's Ok result for the caller to read.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Lanverex.UI.Pages.Restaurant;

public class ReservationsDialog : ComponentBase
{
    /// <summary>
    /// Starts false and is only ever set to true, so the caller learns whether at least one change
    /// happened, not how many.
    /// </summary>
    private bool _changed;

    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog host; Close depends on it being set before the
    /// button is clicked.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance Dialog { get; set; } = null!;

    private void Close() => Dialog.Close(DialogResult.Ok(_changed));

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudDialog>(0);
        __builder.AddComponentParameter(1, "Class", (object?)("nx-reservations-dialog"));
        __builder.AddAttribute(2, "DialogContent", (RenderFragment)((RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenComponent<global::Lanverex.UI.Pages.Restaurant.ReservationsBoard>(3);
            // Creating the callback with this component as receiver also re-renders the dialog
            // after the flag is set.
            __builder2.AddComponentParameter(4, "OnChanged", (object?)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback>(EventCallback.Factory.Create(this, () => { _changed = true; })));
            __builder2.CloseComponent();
        }
        ));
        __builder.AddAttribute(5, "DialogActions", (RenderFragment)((RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenComponent<MudButton>(6);
            // Close always reports Ok, carrying true or false depending on the flag.
            __builder2.AddComponentParameter(7, "OnClick", (object?)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>(this, Close)));
            __builder2.AddAttribute(8, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) =>
            {
                __builder3.AddContent(9, "Cerrar");
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
}
