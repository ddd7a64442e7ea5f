/*
 * Shows a MudBlazor dialog that lists the given tables as buttons, grouped by ZoneId and headed by
 * the matching zone name when one exists. Clicking a table closes the dialog with an Ok result
 * carrying that table's Id, and the footer button cancels it. Tables that have an OrderId get the
 * "busy" class and a different title.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>
/// Elegir una mesa: el resultado es la id de la mesa.
/// </summary>
public class TablePickerDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    [Parameter] public IReadOnlyList<FloorTableDto> Tables { get; set; } = Array.Empty<FloorTableDto>();
    [Parameter] public IReadOnlyList<ZoneDto> Zones { get; set; } = Array.Empty<ZoneDto>();

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<MudDialog>(0);
        b.AddAttribute(1, "DialogContent", (RenderFragment)(b2 =>
        {
            // With no tables the message is shown, and the loop below draws nothing because
            // grouping an empty list gives no groups.
            if (Tables.Count == 0)
            {
                b2.OpenComponent<MudText>(2);
                b2.AddComponentParameter(3, "Class", "nx-text-muted");
                b2.AddAttribute(4, "ChildContent", (RenderFragment)(b3 => b3.AddContent(5, "No hay mesas disponibles.")));
                b2.CloseComponent();
            }

            // GroupBy keeps the groups in the order in which each ZoneId first appears in Tables.
            foreach (var zone in Tables.GroupBy(t => t.ZoneId))
            {
                var name = Zones.FirstOrDefault(z => z.Id == zone.Key)?.Name;
                // Tables whose ZoneId has no match in Zones are still listed, just without a
                // heading.
                if (name is not null)
                {
                    b2.OpenComponent<MudText>(6);
                    b2.AddComponentParameter(7, "Typo", Typo.subtitle2);
                    b2.AddComponentParameter(8, "Class", "mt-2 mb-1");
                    b2.AddAttribute(9, "ChildContent", (RenderFragment)(b3 => b3.AddContent(10, name)));
                    b2.CloseComponent();
                }

                b2.OpenElement(11, "div");
                b2.AddAttribute(12, "class", "nx-guest-picker");
                // PadLeft(6) right-aligns short names so that numeric names sort by value: "2"
                // becomes "     2" and sorts before "    10". Names of six or more characters are
                // compared as they are.
                foreach (var table in zone.OrderBy(t => t.Name.PadLeft(6)))
                {
                    // The click handler below captures this local, so each button closes the
                    // dialog with its own table's Id.
                    var id = table.Id;
                    b2.OpenElement(13, "button");
                    b2.AddAttribute(14, "type", "button");
                    b2.AddAttribute(15, "class", table.OrderId is null ? "" : "busy");
                    b2.AddAttribute(16, "title", table.OrderId is null ? "Libre" : "Con cuenta abierta");
                    // Choosing a table ends the dialog right away; there is no separate confirm
                    // step.
                    b2.AddAttribute(17, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => MudDialog.Close(DialogResult.Ok(id))));
                    b2.AddContent(18, table.Name);
                    b2.CloseElement();
                }

                b2.CloseElement();
            }
        }));
        b.AddAttribute(19, "DialogActions", (RenderFragment)(b2 =>
        {
            b2.OpenComponent<MudButton>(20);
            b2.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => MudDialog.Cancel()));
            b2.AddAttribute(22, "ChildContent", (RenderFragment)(b3 => b3.AddContent(23, "Cancelar")));
            b2.CloseComponent();
        }));
        b.CloseComponent();
    }
}
