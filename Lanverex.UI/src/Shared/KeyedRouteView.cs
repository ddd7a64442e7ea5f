using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace Lanverex.UI.Shared;

/// <summary>
/// A RouteView that keys the page by its route. Blazor routes GET→GET navigation
/// (pressing `receipt`' "Registrar otra venta" while it shows a receipt) to the
/// SAME component with updated parameters — the page never remounts, its OnInitializedAsync
/// never runs, and everything it loaded for the previous document (let alone the
/// "confirmed demount" guard armed by its DOM) leaks into the next one. Keying the
/// page by path + query makes each document a fresh instance, so same-route
/// navigations behave exactly like cross-route ones.
/// </summary>
public sealed class KeyedRouteView : RouteView
{
    [Inject] private NavigationManager Nav { get; set; } = null!;

    protected override void Render(RenderTreeBuilder builder)
    {
        // A page's own [Layout] wins; pages without one get DefaultLayout.
        var layoutType = System.Reflection.CustomAttributeExtensions.GetCustomAttribute<LayoutAttribute>(RouteData.PageType)?.LayoutType ?? DefaultLayout;

        builder.OpenComponent<LayoutView>(0);
        builder.AddComponentParameter(1, "Layout", layoutType);
        // The page renders inside the layout as its ChildContent, as a plain RouteView would do.
        builder.AddComponentParameter(2, "ChildContent",
            (RenderFragment)RenderPage);
        builder.CloseComponent();
    }

    private void RenderPage(RenderTreeBuilder builder)
    {
        builder.OpenComponent(0, RouteData.PageType);
        foreach (var (name, value) in RouteData.RouteValues)
        {
            builder.AddComponentParameter(1, name, value);
        }
        // Only a key change forces a remount; equal path + query keep the existing instance.
        builder.SetKey(Path());
        builder.CloseComponent();
    }

    private string Path()
    {
        // The fragment is dropped, and the path loses a trailing slash and its case. So
        // "Ventas/Recibo/?id=1" and "ventas/recibo?id=1" share one key, and only a different
        // path or query remounts the page.
        var relative = Nav.ToBaseRelativePath(Nav.Uri);
        var hash = relative.IndexOf('#');
        if (hash >= 0) relative = relative[..hash];
        var cut = relative.IndexOf('?');
        return cut >= 0
            ? relative[..cut].TrimEnd('/').ToLowerInvariant() + relative[cut..]
            : relative.TrimEnd('/').ToLowerInvariant();
    }
}
