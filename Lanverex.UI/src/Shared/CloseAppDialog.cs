/*
 * Asks for confirmation before the app is closed, inside a MudDialog. When it initializes, it
 * reads the current sale draft if a PosState service exists. The dialog shows the question, a note
 * on how to reopen the app, and a warning with item count and total when that draft has lines. The
 * Close button ends the dialog with Ok(true) and the other button cancels it; the caller decides
 * from that result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>Confirma antes de cerrar la aplicacion y avisa si queda una venta en curso sin cobrar.</summary>
public class CloseAppDialog : ComponentBase
{
    /// <summary>
    /// SVG path markup given to MudIcon as its Icon value; it appears in the header and as the
    /// start icon of the Close button.
    /// </summary>
    private const string PowerIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 3c-.55 0-1 .45-1 1v8c0 .55.45 1 1 1s1-.45 1-1V4c0-.55-.45-1-1-1zm5.14 2.86c-.39.39-.38 1-.01 1.39 1.13 1.2 1.83 2.8 1.87 4.57.09 3.830-3.08 7.13-6.91 7.17C8.18 19.05 5 15.9 5 12c0-1.84.71-3.51 1.87-4.76.37-.39.37-1-.01-1.38-.4-.4-1.05-.39-1.43.02C3.98 7.42 3.07 9.47 3 11.74c-.14 4.88 3.83 9.1 8.71 9.25 5.1.16 9.29-3.93 9.29-9 0-2.37-.92-4.51-2.42-6.11-.38-.41-1.040-.42-1.44-.02z\"/>";
    /// <summary>
    /// Shown only in the warning about an unpaid sale.
    /// </summary>
    private const string CartIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M7 18c-1.1 0-1.99.9-1.99 2S5.9 22 7 22s2-.9 2-2-.9-2-2-2zM1 3c0 .55.45 1 1 1h1l3.6 7.59-1.35 2.44C4.52 15.37 5.48 17 7 17h11c.55 0 1-.45 1-1s-.45-1-1-1H7l1.1-2h7.45c.75 0 1.41-.41 1.75-1.03l3.58-6.49c.37-.66-.11-1.48-.87-1.48H5.21l-.67-1.43c-.16-.35-.52-.57-.9-.57H2c-.55 0-1 .45-1 1zm16 15c-1.1 0-1.99.9-1.99 2s.89 2 1.99 2 2-.9 2-2-.9-2-2-2z\"/>";

    /// <summary>
    /// The dialog instance comes from MudBlazor when the dialog is shown through its service; Close
    /// and Cancel both need it.
    /// </summary>
    [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] BrandState Brand { get; set; } = default!;
    /// <summary>
    /// Using GetService instead of injecting PosState lets the dialog work where PosState is not
    /// registered; then there is no draft and no warning.
    /// </summary>
    [Inject] IServiceProvider Services { get; set; } = default!;

    DraftDto? _draft;

    /// <summary>
    /// The draft reference is read once here; if PosState later points Draft elsewhere, the open
    /// dialog does not follow.
    /// </summary>
    protected override void OnInitialized() => _draft = (Services.GetService(typeof(Pos.PosState)) as Pos.PosState)?.Draft;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "nx-close-dialog");
        // Content and actions are separate fragments, and each numbers its frames from 0.
        builder.AddAttribute(2, "DialogContent", (RenderFragment)BuildContent);
        builder.AddAttribute(3, "DialogActions", (RenderFragment)BuildActions);
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder content)
    {
        content.OpenElement(0, "div");
        content.AddAttribute(1, "class", "nx-close-body");

        content.OpenElement(2, "div");
        content.AddAttribute(3, "class", "nx-close-icon");
        content.OpenComponent<MudIcon>(4);
        content.AddComponentParameter(5, "Icon", PowerIcon);
        content.CloseComponent();
        content.CloseElement();

        content.OpenElement(6, "h2");
        content.AddContent(7, $"¿Cerrar {Brand.AppName}?");
        content.CloseElement();

        content.OpenElement(8, "p");
        content.AddContent(9, $"La caja se cerrará en este equipo. Para volver a trabajar, ábrala desde el ícono de {Brand.AppName}.");
        content.CloseElement();

        var draft = _draft;
        // A null draft or null or empty Lines skips the warning altogether.
        if (draft?.Lines is { Count: > 0 })
        {
            content.OpenElement(10, "div");
            content.AddAttribute(11, "class", "nx-close-warning");
            content.OpenComponent<MudIcon>(12);
            content.AddComponentParameter(13, "Icon", CartIcon);
            content.AddComponentParameter(14, "Size", Size.Small);
            content.CloseComponent();
            content.OpenElement(15, "span");
            content.AddContent(16, "Hay una venta en curso sin cobrar: ");
            content.OpenElement(17, "b");
            // The "0.##" format drops zero decimals and rounds to two, so 3 prints "3", 2.5 prints
            // "2.5" and 1.257 prints "1.26". The decimal separator depends on the current culture.
            content.AddContent(18, $"{draft.ItemCount.ToString("0.##")} producto(s) por {Pos.PosState.Money(draft.Total)}");
            content.CloseElement();
            content.AddContent(19, ".");
            content.CloseElement();
            content.CloseElement();
        }

        content.CloseElement();
    }

    private void BuildActions(RenderTreeBuilder actions)
    {
        actions.OpenElement(0, "div");
        actions.AddAttribute(1, "class", "nx-close-actions");

        actions.OpenComponent<MudButton>(2);
        actions.AddComponentParameter(3, "Variant", Variant.Outlined);
        actions.AddComponentParameter(4, "Color", Color.Error);
        actions.AddComponentParameter(5, "Size", Size.Large);
        actions.AddComponentParameter(6, "StartIcon", PowerIcon);
        // Ok(true) is the only result that means close; every other way out of the dialog is a
        // cancel.
        actions.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close(DialogResult.Ok(true))));
        actions.AddAttribute(8, "ChildContent", (RenderFragment)(b => b.AddContent(9, "Cerrar")));
        actions.CloseComponent();

        actions.OpenComponent<MudButton>(10);
        actions.AddComponentParameter(11, "Variant", Variant.Filled);
        actions.AddComponentParameter(12, "Color", Color.Primary);
        actions.AddComponentParameter(13, "Size", Size.Large);
        actions.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        // autofocus goes to the keep-working button, not to Close.
        actions.AddComponentParameter(15, "autofocus", true);
        actions.AddAttribute(16, "ChildContent", (RenderFragment)(b => b.AddContent(17, "Seguir trabajando")));
        actions.CloseComponent();

        actions.CloseElement();
    }
}
