using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Lanverex.Contracts;

namespace Lanverex.UI.Pos;

/// <summary>Línea "precios por lista" del POS en vueltas visuales: una franja de pills sobre la
/// línea editada — cada lista con su precio del producto, activa cuando ESTA línea queda al precio
/// de la lista. Si la consulta falla o hay una sola lista, no se pinta NADA.</summary>
public class PosListPrices : ComponentBase
{
    /// <summary>
    /// This stays null while loading and becomes empty after an ApiException. Both cases render
    /// nothing.
    /// </summary>
    private IReadOnlyList<ListPriceDto>? _prices;

    /// <summary>La consulta del producto en curso — la hace el host (aquí no hay ServiceClient).</summary>
    [Parameter, EditorRequired] public Func<Task<IReadOnlyList<ListPriceDto>>>? Load { get; set; }

    /// <summary>El precio que queda en ESTA línea — marca la pill de la lista con ese mismo precio.</summary>
    [Parameter] public decimal? Selected { get; set; }

    /// <summary>Click en una pill con precio propio: el host fija ese precio en la línea.</summary>
    [Parameter] public EventCallback<decimal> OnPick { get; set; }

    // Tolerante a fallos: una consulta caída no impide editar la línea.
    protected override async Task OnInitializedAsync()
    {
        // The load runs once per instance. A new Load delegate passed later is not called.
        try
        {
            // Only ApiException is caught, and any other exception propagates. Load is required,
            // so a null delegate fails here.
            _prices = await Load!();
        }
        catch (ApiException)
        {
            _prices = Array.Empty<ListPriceDto>();
        }
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        var prices = _prices;
        // Solo importa al cobrador si hay ALTERNATIVA: un producto con una sola lista
        // no pinta la fila en absoluto.
        if (prices is null || prices.Count <= 1)
        {
            return;
        }
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "pos-list-prices");
        __builder.AddMarkupContent(2, "<small>Precio por lista</small>\r\n        ");
        __builder.OpenElement(3, "div");
        foreach (var p in prices)
        {
            if (p.HasOwnPrice)
            {
                __builder.OpenElement(4, "button");
                __builder.AddAttribute(5, "type", "button");
                var min = p.MinQuantity;
                // This is exact decimal equality. A null Selected marks nothing, and lists with
                // the same price are all marked "on".
                __builder.AddAttribute(6, "class", p.Price == Selected ? "on" : "");
                __builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPick.InvokeAsync(p.Price)));
                // A null attribute value makes Blazor omit the title entirely.
                __builder.AddAttribute(8, "title", min == null ? null : $"La caja pone este precio sola desde {min:0.###} unidades de este producto en la venta");
                __builder.OpenElement(9, "span");
                __builder.AddContent(10, p.Name);
                __builder.CloseElement();
                __builder.OpenElement(11, "strong");
                __builder.AddContent(12, PosState.Money(p.Price));
                __builder.CloseElement();
                if (min.HasValue)
                {
                    __builder.OpenElement(13, "em");
                    __builder.AddAttribute(14, "class", "min");
                    __builder.AddContent(15, "desde ");
                    // "0.###" shows up to three decimals: 5.000 becomes "5" and 2.5 becomes "2.5",
                    // with the separator of the current culture.
                    __builder.AddContent(16, min.Value.ToString("0.###"));
                    __builder.AddContent(17, " und");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else
            {
                // Sin precio en esta lista: no se vende en ella — el título dice el porqué; a esta
                // no se le da click.
                __builder.OpenElement(18, "button");
                __builder.AddAttribute(19, "type", "button");
                __builder.AddAttribute(20, "class", "none");
                // A disabled attribute with no value renders as a boolean attribute, so the button
                // takes no clicks.
                __builder.AddAttribute(21, "disabled");
                __builder.AddAttribute(22, "title", "Este producto no tiene precio en " + p.Name + ": se vende al precio normal. Se le pone en la ficha del producto › Otros precios.");
                __builder.OpenElement(23, "span");
                __builder.AddContent(24, p.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(25, "<strong>sin precio</strong>");
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
