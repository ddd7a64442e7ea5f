/*
 * Renders a small outlined chip whose color and text both follow On: success color with OnText
 * when true, default color with OffText when false.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
namespace Lanverex.UI.Shared;

/// <summary>Estado en una etiqueta de color: verde si está listo, gris si falta algo.</summary>
public class StatusChip : ComponentBase
{
    [Parameter] public bool On { get; set; }
    [Parameter] public string OnText { get; set; } = "Configurado";
    [Parameter] public string OffText { get; set; } = "Sin configurar";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudChip<string>>(0);
        builder.AddComponentParameter(1, "Size", Size.Small);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        // Only the color and the text change with On; size and outlined variant stay fixed, so the
        // chip keeps the same shape in both states.
        builder.AddComponentParameter(3, "Color", On ? Color.Success : Color.Default);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, On ? OnText : OffText)));
        builder.CloseComponent();
    }
}
