/*
 * Renders a small edit icon button inside a tooltip, wrapped in a span that keeps its clicks from
 * bubbling to enclosing elements, and forwards each click to the caller's OnClick.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Shared;

/// <summary>
/// Lápiz estándar de editar una fila. El <c>AddEventStopPropagationAttribute</c>
/// evita que el clic abra además el detalle.
/// </summary>
public class EditRowButton : ComponentBase
{
    /// <summary>
    /// Invoked on every click of the icon button. The mouse event arguments are dropped when it is
    /// wrapped at render time, so the handler receives none.
    /// </summary>
    [Parameter, EditorRequired] public EventCallback OnClick { get; set; }

    [Parameter] public string? Name { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        // Stop-propagation sits on the outer span, so the inner button's own handler still runs
        // first and only the bubbling beyond the span is cut off.
        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 1, "onclick", true);
        __builder.OpenComponent<MudTooltip>(2);
        __builder.AddComponentParameter(3, "Text", "Editar");
        __builder.AddAttribute(4, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<MudIconButton>(5);
            __builder2.AddComponentParameter(6, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M3 17.46v3.04c0 .28.22.5.5.5h3.04c.13 0 .26-.05.35-.15L17.81 9.94l-3.75-3.75L3.15 17.1c-.1.1-.15.22-.15.36zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>"));
            __builder2.AddComponentParameter(7, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Size>(Size.Small));
            // Only null falls back to plain "Editar". A Name of "Factura 7" gives "Editar Factura
            // 7", while an empty string gives "Editar " with a trailing space.
            __builder2.AddComponentParameter(8, "aria-label", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Name is null ? "Editar" : "Editar " + Name));
            __builder2.AddComponentParameter(9, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnClick)));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
