/*
 * Renders a fixed empty state for a section the user is not allowed to open. It shows a large lock
 * icon, a heading, a muted hint to ask an administrator for access, and a filled primary button
 * that links to home. It takes no parameters and holds no state, so every render produces the same
 * tree.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Lanverex.UI.Shared;

/// <summary>
/// Estado vacío mostrado cuando el usuario no tiene permiso para una sección.
/// </summary>
public class NoPermission : ComponentBase
{
    /// <summary>
    /// Inner SVG markup (groups and paths, with no outer svg tag) handed to MudIcon as its Icon
    /// parameter.
    /// </summary>
    private const string LockIcon = "<g fill=\"none\"><path d=\"M0 0h24v24H0V0z\"/><path d=\"M0 0h24v24H0V0z\" opacity=\".87\"/></g><path d=\"M18 8h-1V6c0-2.76-2.24-5-5-5S7 3.24 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm-6 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zM9 8V6c0-1.66 1.34-3 3-3s3 1.34 3 3v2H9z\"/>";

    /// <summary>
    /// Each sequence number is fixed to its call site so the renderer can match frames between
    /// renders; reusing a number or computing one at runtime would break that matching.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "nx-no-permission");

        __builder.OpenComponent<MudIcon>(2);
        __builder.AddComponentParameter(3, "Icon", LockIcon);
        __builder.AddComponentParameter(4, "Size", Size.Large);
        __builder.CloseComponent();
        // Whitespace text nodes between the children reproduce the spacing a markup template would
        // leave between elements.
        __builder.AddMarkupContent(5, "\r\n    ");

        __builder.OpenComponent<MudText>(6);
        __builder.AddComponentParameter(7, "Typo", Typo.h5);
        __builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(b =>
        {
            b.AddMarkupContent(9, "No tiene permiso para esta sección");
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(10, "\r\n    ");

        __builder.OpenComponent<MudText>(11);
        __builder.AddComponentParameter(12, "Typo", Typo.body2);
        __builder.AddComponentParameter(13, "Class", "nx-text-muted");
        __builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(b =>
        {
            b.AddMarkupContent(15, "Si la necesita, pídale a un administrador que se la habilite en Roles y permisos.");
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(16, "\r\n    ");

        __builder.OpenComponent<MudButton>(17);
        // The relative href "home" resolves against the document's base URI, not against the
        // current page path.
        __builder.AddComponentParameter(18, "Href", "home");
        __builder.AddComponentParameter(19, "Variant", Variant.Filled);
        __builder.AddComponentParameter(20, "Color", Color.Primary);
        __builder.AddComponentParameter(21, "Class", "mt-2");
        __builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(23, "Volver al inicio");
        }));
        __builder.CloseComponent();

        __builder.CloseElement();
    }
}
