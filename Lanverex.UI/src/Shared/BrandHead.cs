/*
 * Keeps the tab title, favicon and theme CSS variables in the document head in step with
 * BrandState and UiPreferences. It subscribes to both Changed events and starts the brand load
 * when it initializes. Any change re-renders the title and head content, and Dispose removes both
 * handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Lanverex.UI.Theming;

namespace Lanverex.UI.Shared;

/// <summary>Titulo de la pestaña, icono y colores de la marca: lo que el usuario ve desde la primera hoja, antes de que nadie toque nada.</summary>
public class BrandHead : ComponentBase, IDisposable
{
    [Parameter] public string? Title { get; set; }
    [Inject] UiPreferences Prefs { get; set; } = default!;
    [Inject] BrandState Brand { get; set; } = default!;

    protected override Task OnInitializedAsync()
    {
        Prefs.Changed += OnChanged;
        Brand.Changed += OnChanged;
        // Returning the load task lets Blazor render again once the brand has loaded.
        return Brand.EnsureLoadedAsync();
    }

    /// <summary>
    /// InvokeAsync routes the re-render through the component's dispatcher, whichever thread raised
    /// Changed.
    /// </summary>
    void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Prefs.Changed -= OnChanged;
        Brand.Changed -= OnChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, string.IsNullOrEmpty(Title) ? Brand.ProductName : $"{Title} · {Brand.ProductName}")));
        builder.CloseComponent();

        builder.OpenComponent<HeadContent>(3);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(head =>
        {
            // The favicon link is written only once a brand is present.
            if (Brand.Brand is not null)
            {
                head.OpenElement(5, "link");
                head.AddAttribute(6, "rel", "icon");
                head.AddAttribute(7, "href", Brand.FaviconUrl);
                head.CloseElement();
            }
            head.OpenElement(8, "style");
            // Casting to MarkupString writes the CSS unescaped. It is rebuilt from the theme
            // brand, the dark flag and the font scale on each render.
            head.AddContent(9, (MarkupString)BrandThemeBuilder.CssVariables(Brand.ThemeBrand, Prefs.IsDark, Prefs.FontScale));
            head.CloseElement();
        }));
        builder.CloseComponent();
    }
}
