/*
 * Renders one product as a clickable tile with an optional image, code, badge and struck-through
 * old price, and forwards clicks to OnClick. ShouldRender compares every displayed parameter with
 * a tuple of the last rendered values, so a tile whose values did not change skips re-rendering
 * when its parent re-renders. OnClick is not part of that tuple. ClickAsync reads the property at
 * click time, so a new callback still takes effect without a render.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
namespace Lanverex.UI.Pos;

/// <summary>One square button on the board</summary>
public class PosProductTile : ComponentBase
{
    /// <summary>Product name</summary>
    [Parameter, EditorRequired] public string Name { get; set; } = "";

    /// <summary>Product code shown under the name</summary>
    [Parameter] public string? Code { get; set; }

    /// <summary>Optional image of the product</summary>
    [Parameter] public string? ImageUrl { get; set; }

    /// <summary>Optional badge text</summary>
    [Parameter] public string? Tag { get; set; }

    /// <summary>Extra CSS class of the badge</summary>
    [Parameter] public string? TagClass { get; set; }

    /// <summary>Extra CSS classes of the button</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>This product can't be sold...</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>The price, already formatted</summary>
    [Parameter] public string? Price { get; set; }

    /// <summary>Previous price, shown struck through</summary>
    [Parameter] public string? OldPrice { get; set; }

    /// <summary>Raised when the tile is clicked</summary>
    [Parameter] public EventCallback OnClick { get; set; }

    (string Name, string? Code, string? Image, string? Tag, string? TagClass, string? Class,
        bool Disabled, string? Price, string? Old)? _shown;

    /// <summary>
    /// Blazor does not call ShouldRender for the first render, so _shown is still null afterwards
    /// and the next check renders once more before values are remembered.
    /// </summary>
    protected override bool ShouldRender()
    {
        var now = (Name, Code, ImageUrl, Tag, TagClass, Class, Disabled, Price, OldPrice);
        // Nullable tuple equality compares the nine values element by element; strings compare by
        // content.
        if (_shown == now) return false;
        _shown = now;
        return true;
    }

    async Task ClickAsync() => await OnClick.InvokeAsync();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        // Example: with an image and Class "promo" this gives "pos-quick-btn with-image promo";
        // with neither, the stray spaces are harmless in a class list.
        builder.AddAttribute(2, "class", "pos-quick-btn " + (ImageUrl is null ? "" : "with-image") + " " + Class);
        builder.AddAttribute(3, "disabled", Disabled);
        builder.AddAttribute(4, "title", Name);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));
        if (ImageUrl is not null)
        {
            builder.OpenElement(6, "img");
            builder.AddAttribute(7, "src", ImageUrl);
            // The name-only overload adds the attribute with no value, so the image gets an empty
            // alt while the name is shown as text.
            builder.AddAttribute(8, "alt");
            builder.AddAttribute(9, "loading", "lazy");
            // This is a plain inline script string, not a Blazor handler: an image that fails to
            // load removes itself, leaving the rest of the tile.
            builder.AddAttribute(10, "onerror", "this.remove()");
            builder.CloseElement();
        }
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "name");
        builder.AddContent(13, Name);
        builder.CloseElement();
        if (Code is not null)
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "sku");
            builder.AddContent(16, Code);
            builder.CloseElement();
        }
        if (Tag is not null)
        {
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "pos-quick-tag " + TagClass);
            builder.AddContent(19, Tag);
            builder.CloseElement();
        }
        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "price");
        if (OldPrice is not null)
        {
            builder.OpenElement(22, "s");
            builder.AddContent(23, OldPrice);
            builder.CloseElement();
        }
        // Emits the separating space only when an old price was written before the current price.
        builder.AddContent(24, OldPrice is null ? "" : " ");
        builder.AddContent(25, Price);
        builder.CloseElement();
        builder.CloseElement();
    }
}
