/*
 * Dialog body for picking a price list in MudBlazor. It offers "Precio normal" plus one button per
 * list and marks the current choice with class "on". Picking closes the dialog with an Ok result
 * carrying a Choice, whose Id is null for the normal price. "Cerrar" cancels instead, so a caller
 * can tell a dismissed dialog apart from choosing the normal price.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
namespace Lanverex.UI.Pos;

/// <summary>Modal for choosing the price list to use</summary>
public class PriceListPickerDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by the MudBlazor dialog host; Close and Cancel need it, so the component works only
    /// when shown as a dialog.
    /// </summary>
    [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>Price lists to offer</summary>
    [Parameter] public IReadOnlyList<PosPriceListDto> Lists { get; set; } = Array.Empty<PosPriceListDto>();

    /// <summary>List already selected; null for the normal price.</summary>
    [Parameter] public Guid? CurrentId { get; set; }

    void Pick(Guid? id)
    {
        // The result data is a Choice record, which the caller unwraps from the dialog result.
        MudDialog.Close(MudBlazor.DialogResult.Ok(new Choice(id)));
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)(b =>
        {
            b.OpenElement(2, "div");
            b.AddAttribute(3, "class", "price-list-pick");
            b.OpenElement(4, "button");
            b.AddAttribute(5, "type", "button");
            // A null CurrentId marks the normal price as selected.
            b.AddAttribute(6, "class", CurrentId is null ? "on" : "");
            b.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(null)));
            b.AddContent(8, "Precio normal");
            b.CloseElement();
            foreach (var l in Lists)
            {
                b.OpenElement(9, "button");
                b.AddAttribute(10, "type", "button");
                // A lifted Guid comparison; if CurrentId matches no list, no button is marked.
                b.AddAttribute(11, "class", l.Id == CurrentId ? "on" : "");
                // The foreach variable is fresh on each pass, so each button's lambda picks its
                // own list.
                b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(l.Id)));
                b.AddContent(13, l.Name);
                b.CloseElement();
            }
            b.CloseElement();
        }));
        builder.AddComponentParameter(14, "DialogActions", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(15);
            b.AddComponentParameter(16, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            b.AddComponentParameter(17, "ChildContent", (RenderFragment)(c => c.AddContent(18, "Cerrar")));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>Choice. <c>Id</c> is null for the normal price.</summary>
    public sealed record Choice(Guid? Id);
}
