/*
 * Shows a modal with the ways the product in PosState.PresentationProduct can be sold. Option 1 is
 * the product's base unit and each presentation follows, numbered from 2. Clicking an option or
 * typing its digit calls State.AddPresentationAsync, with null for the base unit or with the
 * presentation's id. Closing the modal calls State.Close. On the first render the first option is
 * focused so that digit keys, bubbling from the focused button, reach the grid's keydown handler.
 * Nothing renders while no product is set.
 */
using System.Linq;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Lanverex.Contracts;
namespace Lanverex.UI.Pos;

/// <summary>The Pos panel for choosing a product presentation.</summary>
public class PresentationsPanel : ComponentBase
{
    [Inject] PosState State { get; set; } = default!;

    ElementReference _first;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus is attempted only on the component's first render, and only if a product is
        // already set then.
        if (firstRender && State.PresentationProduct is not null)
            try { await _first.FocusAsync(); }
            // The element can unmount before the focus renders — that's fine.
            catch (InvalidOperationException) { }
    }

    async Task OnKeyAsync(KeyboardEventArgs e)
    {
        var p = State.PresentationProduct;
        // 1 is the regular unit and 2..n the presentations: the numbers shown on the buttons.
        if (p is null || e.Key.Length != 1 || !char.IsDigit(e.Key[0])) return;
        // Example: key "3" gives index 3, which maps to presentations[1]. "0" and digits past the
        // last presentation fall through and do nothing. A single digit can reach at most eight
        // presentations.
        var index = e.Key[0] - '0';
        // A null presentation list is treated as empty, so only key 1 works.
        var presentations = p.Presentations ?? Array.Empty<PosPresentationDto>();
        if (index == 1) await State.AddPresentationAsync(null);
        else if (index >= 2 && index - 2 < presentations.Count)
            await State.AddPresentationAsync(presentations[index - 2].Id);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var p = State.PresentationProduct;
        if (p is null) return;
        builder.OpenComponent<PosModal>(0);
        builder.AddComponentParameter(1, "Title", p.Name);
        builder.AddComponentParameter(2, "Subtitle", "¿Cómo lo vende?");
        // The modal's close action is passed straight on to the shared state.
        builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, State.Close));
        // The fragment captures this render's product, so the options match the title shown with
        // them.
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(b => RenderOptions(b, p)));
        builder.CloseComponent();
    }

    void RenderOptions(RenderTreeBuilder b, PosProductDto p)
    {
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "nx-pres-grid");
        b.AddAttribute(7, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyAsync));

        b.OpenElement(8, "button");
        b.AddAttribute(9, "type", "button");
        b.AddAttribute(10, "class", "nx-pres-option");
        // While the state is busy, every option button is disabled.
        b.AddAttribute(11, "disabled", State.Busy);
        b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => State.AddPresentationAsync(null)));
        // Keeps a reference to the base-unit button, which OnAfterRenderAsync focuses.
        b.AddElementReferenceCapture(13, r => _first = r);
        b.AddMarkupContent(14, "<span class=\"nx-pres-key\">1</span>\n                    ");
        b.OpenElement(15, "span");
        b.AddAttribute(16, "class", "nx-pres-name");
        b.AddContent(17, p.Unit);
        b.CloseElement();
        b.AddMarkupContent(18, "\n                    ");
        b.OpenElement(19, "span");
        b.AddAttribute(20, "class", "nx-pres-detail");
        // With stock tracking, the stock count in base units is shown; otherwise just "Unidad".
        b.AddContent(21, p.TrackStock ? "Hay " + PosState.Qty(p.Stock) : "Unidad");
        b.CloseElement();
        b.AddMarkupContent(22, "\n                    ");
        b.OpenElement(23, "strong");
        b.AddContent(24, PosState.Money(p.Price));
        b.CloseElement();
        b.CloseElement();

        // Pairs each presentation with its position so that the key label i + 2 matches the
        // mapping in OnKeyAsync.
        foreach (var (x, i) in (p.Presentations ?? Array.Empty<PosPresentationDto>()).Select((a, i) => (a, i)))
        {
            b.OpenElement(25, "button");
            b.AddAttribute(26, "type", "button");
            b.AddAttribute(27, "class", "nx-pres-option");
            b.AddAttribute(28, "disabled", State.Busy);
            b.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => State.AddPresentationAsync(x.Id)));
            b.OpenElement(30, "span");
            b.AddAttribute(31, "class", "nx-pres-key");
            b.AddContent(32, i + 2);
            b.CloseElement();
            b.AddMarkupContent(33, "\n                        ");
            b.OpenElement(34, "span");
            b.AddAttribute(35, "class", "nx-pres-name");
            b.AddContent(36, x.Name);
            b.CloseElement();
            b.AddMarkupContent(37, "\n                        ");
            b.OpenElement(38, "span");
            b.AddAttribute(39, "class", "nx-pres-detail");
            // Shows how many base units one presentation holds, e.g. "12" followed by the unit
            // name.
            b.AddContent(40, PosState.Qty(x.Factor));
            b.AddContent(41, " ");
            b.AddContent(42, p.Unit);
            // Whole presentations available: floor(max(stock, 0) / factor). Example: stock 25 with
            // factor 12 gives 2, and negative stock gives 0.
            b.AddContent(43, p.TrackStock
                ? " · hay " + PosState.Qty(Math.Floor(Math.Max(p.Stock, 0m) / x.Factor))
                : "");
            b.CloseElement();
            b.AddMarkupContent(44, "\n                        ");
            b.OpenElement(45, "strong");
            b.AddContent(46, PosState.Money(x.Price));
            b.CloseElement();
            b.CloseElement();
        }

        b.CloseElement();
    }
}
