/*
 * Shows a fixed "page not found" screen at /not-found inside the blank layout. It takes no
 * parameters and holds no state. The screen has an h5 heading, a line of text under it and a
 * filled primary button labelled to return to the start.
 */
using MudBlazor;
namespace Lanverex.UI.Pages;

/// <summary>
/// BlankLayout replaces the app's default layout, so this page renders without the normal app
/// shell.
/// </summary>
[Microsoft.AspNetCore.Components.Layout(typeof(Lanverex.UI.Layout.BlankLayout))]
[Microsoft.AspNetCore.Components.Route("/not-found")]
public class NotFound : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>
    /// The integer passed with each call is a Blazor sequence number that the renderer uses to
    /// match elements between renders, so each number must stay unique and in the same position.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudBlazor.MudText>(0);
        __builder.AddComponentParameter(1, nameof(MudBlazor.MudText.Typo), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Typo.h5));
        __builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddMarkupContent(3, "Página no encontrada");
        }
        ));
        __builder.CloseComponent();
        // The line break between the two MudText components only affects spacing in the markup
        // output.
        __builder.AddMarkupContent(4, "\r\n");
        __builder.OpenComponent<MudBlazor.MudText>(5);
        __builder.AddComponentParameter(6, nameof(MudBlazor.MudText.Class), "mb-4");
        __builder.AddAttribute(7, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddMarkupContent(8, "La dirección que abrió no existe.");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(9, "\r\n");
        // The button's Href, Variant and Color are fixed values, so this component always renders
        // the same output.
        __builder.OpenComponent<MudBlazor.MudButton>(10);
        __builder.AddComponentParameter(11, nameof(MudBlazor.MudButton.Href), "");
        __builder.AddComponentParameter(12, nameof(MudBlazor.MudButton.Variant), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Variant.Filled));
        __builder.AddComponentParameter(13, nameof(MudBlazor.MudButton.Color), Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Color.Primary));
        __builder.AddAttribute(14, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddContent(15, "Volver al inicio");
        }
        ));
        __builder.CloseComponent();
    }
}
