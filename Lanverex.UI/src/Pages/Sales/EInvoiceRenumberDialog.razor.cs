/*
 * Offers a new number for resending a rejected electronic invoice, limited to the range from
 * Info.Next to Info.To of the same resolution. The chosen number lives in _number, which is set
 * from Info.Next whenever parameters arrive and is updated by the numeric field. The send button
 * stays disabled while the number is outside that range. When pressed, it closes the dialog with
 * that long as the result, and Cancel closes it with no number.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Sales;

/// <summary>Reenvío de una factura electrónica rechazada con otro número de la misma resolución:
/// propone el siguiente número y permite elegir uno dentro del rango.</summary>
public class EInvoiceRenumberDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter, EditorRequired] public EInvoiceRenumberInfoDto Info { get; set; } = null!;
    /// <summary>Motivo del rechazo, mostrado en el diálogo.</summary>
    [Parameter] public string? Reason { get; set; }

    /// <summary>
    /// This is the number the invoice will be resent with, and OnParametersSet resets it to
    /// Info.Next.
    /// </summary>
    private long _number;

    /// <summary>
    /// This runs before the first render and again whenever the parent supplies parameters. At that
    /// point any number typed earlier is replaced by Info.Next.
    /// </summary>
    protected override void OnParametersSet() => _number = Info.Next;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(2);
            content.AddComponentParameter(3, "Typo", Typo.body2);
            content.AddComponentParameter(4, "Class", "mb-3");
            content.AddAttribute(5, "ChildContent", (RenderFragment)(text =>
            {
                // Raw markup is used only for the fixed bold label. Reason goes through AddContent
                // and is rendered as text, and a null Reason shows the label alone.
                text.AddMarkupContent(6, "<b>Motivo del rechazo:</b> ");
                text.AddContent(7, Reason);
            }));
            content.CloseComponent();

            content.OpenComponent<MudText>(8);
            content.AddComponentParameter(9, "Typo", Typo.body2);
            content.AddComponentParameter(10, "Class", "mb-3");
            content.AddAttribute(11, "ChildContent", (RenderFragment)(text =>
            {
                // Prefix and number are written side by side: prefix FE with Next 1051 and To 2000
                // reads "(FE1051 a FE2000)".
                text.AddMarkupContent(12, "Sale con otro número de la misma resolución (");
                text.AddContent(13, Info.Prefix);
                text.AddContent(14, Info.Next);
                text.AddContent(15, " a ");
                text.AddContent(16, Info.Prefix);
                text.AddContent(17, Info.To);
                text.AddMarkupContent(18, "). La venta toma el nuevo número.");
            }));
            content.CloseComponent();

            content.OpenComponent<MudNumericField<long>>(19);
            content.AddComponentParameter(20, "Label", "Nuevo número (" + Info.Prefix + ")");
            content.AddComponentParameter(21, "Variant", Variant.Outlined);
            content.AddComponentParameter(22, "Margin", Margin.Dense);
            // Min and Max bound the field to the same range that the send button checks.
            content.AddComponentParameter(23, "Min", Info.Next);
            content.AddComponentParameter(24, "Max", Info.To);
            content.AddComponentParameter(25, "HideSpinButtons", true);
            content.AddComponentParameter(26, "AutoFocus", true);
            content.AddComponentParameter(27, "Adornment", Adornment.Start);
            content.AddComponentParameter(28, "AdornmentText", Info.Prefix);
            content.AddComponentParameter(29, "Value", _number);
            content.AddComponentParameter(30, "ValueChanged",
                EventCallback.Factory.Create<long>(this, value => _number = value));
            content.CloseComponent();
        }));
        builder.AddAttribute(31, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(32);
            actions.AddComponentParameter(33, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(34, "ChildContent", (RenderFragment)(text => text.AddContent(35, "Cancelar")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(36);
            actions.AddComponentParameter(37, "Variant", Variant.Filled);
            actions.AddComponentParameter(38, "Color", Color.Primary);
            // The button rechecks the range itself. With Next 1051 and To 2000, a value of 1050 or
            // 2001 disables it, while any value from 1051 through 2000 enables it.
            actions.AddComponentParameter(39, "Disabled", _number < Info.Next || _number > Info.To);
            actions.AddComponentParameter(40, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close(DialogResult.Ok(_number))));
            actions.AddAttribute(41, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(42, "Reenviar como ");
                text.AddContent(43, Info.Prefix);
                text.AddContent(44, _number);
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
