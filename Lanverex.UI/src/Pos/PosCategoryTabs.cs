using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lanverex.UI.Pos;

/// <summary>Pestañas de categoría del POS en vueltas visuales: chips horizontales con el selector activo marcado,
/// "Favoritos" como pestaña inicial opcional (lo conveniente en la venta). No conoce
/// ningún servicio: el host le pasa la lista y recibe la selección.</summary>
public class PosCategoryTabs : ComponentBase
{
    /// <summary>Las categorías visibles, en el orden en que se pintan.</summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<PosCategoryTab> Categories { get; set; } = Array.Empty<PosCategoryTab>();

    /// <summary>Categoría marcada — nula cuando está en "Favoritos".</summary>
    [Parameter] public Guid? Selected { get; set; }

    /// <summary>Click de una pestaña — `null` cuando es "Favoritos".</summary>
    [Parameter]
    public EventCallback<Guid?> OnSelect { get; set; }

    /// <summary>Pestaña de favoritos antes de las categorías (si no, va al final).</summary>
    [Parameter] public bool FavoritesFirst { get; set; } = true;

    /// <summary>
    /// This holds the last rendered parameters. Categories is compared by reference, so the host
    /// must pass a new list when its contents change; editing the list in place will not re-render.
    /// </summary>
    private (IReadOnlyList<PosCategoryTab>, Guid?, bool)? _shown;
    /// <summary>
    /// This only skips re-renders, since Blazor always draws the first render. OnSelect is not
    /// compared because the click handlers read it at click time.
    /// </summary>
    protected override bool ShouldRender()
    {
        var now = (Categories, Selected, FavoritesFirst);
        if (_shown is { } last && ReferenceEquals(last.Item1, now.Categories)
            && last.Item2 == now.Selected && last.Item3 == now.FavoritesFirst)
        {
            return false;
        }
        // The snapshot is stored only when a render actually happens.
        _shown = now;
        return true;
    }

    /// <summary>
    /// The same fragment is emitted before or after the category loop depending on FavoritesFirst.
    /// Its sequence numbers stay apart from the main tree's.
    /// </summary>
    private RenderFragment Favorites => __builder2 =>
    {
        __builder2.OpenElement(11, "button");
        __builder2.AddAttribute(12, "type", "button");
        __builder2.AddAttribute(13, "role", "tab");
        __builder2.AddAttribute(14, "class", (!Selected.HasValue ? "on" : ""));
        __builder2.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            // OnSelect is read when clicked, so a new callback from the host takes effect even
            // after ShouldRender skipped the render.
            EventCallback<Guid?> onSelect = OnSelect;
            return onSelect.InvokeAsync(null);
        }));
        __builder2.AddMarkupContent(16, "★ Favoritos");
        __builder2.CloseElement();
    };

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "pos-tabs");
        __builder.AddAttribute(2, "role", "tablist");
        if (FavoritesFirst)
        {
            __builder.AddContent(3, Favorites);
        }
        foreach (var c in Categories)
        {
            // Each button's lambda captures its own id.
            Guid id = c.Id;
            __builder.OpenElement(4, "button");
            __builder.AddAttribute(5, "type", "button");
            __builder.AddAttribute(6, "role", "tab");
            // A null Selected never equals a Guid, so in Favorites no category is marked "on".
            __builder.AddAttribute(7, "class", (Selected == id ? "on" : ""));
            __builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSelect.InvokeAsync(id)));
            __builder.AddContent(9, c.Name);
            __builder.CloseElement();
        }
        if (!FavoritesFirst)
        {
            __builder.AddContent(10, Favorites);
        }
        __builder.CloseElement();
    }
}
