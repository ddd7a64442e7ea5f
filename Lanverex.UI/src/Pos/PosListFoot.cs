using Microsoft.AspNetCore.Components;

namespace Lanverex.UI.Pos;

/// <summary>Pie "último producto" del POS en vueltas visuales: nombre y detalle de la última línea agregada.
/// Solo formato — sin HTTP; cada pantalla calcula el detalle y lo pasa como texto ya formateado
/// (ver <see cref="Detail"/>).</summary>
public class PosListFoot : ComponentBase
{
    /// <summary>El último producto agregado — null = todavía nada agregado.</summary>
    [Parameter] public string? LastName { get; set; }

    /// <summary>El detalle a la derecha ya calculado — ver <see cref="Detail"/>.</summary>
    [Parameter] public string? LastDetail { get; set; }

    /// <summary>El detalle de la línea: cantidad × precio = total si la cantidad no es una unidad;
    /// solo el total si es una unidad.</summary>
    public static string Detail(decimal quantity, decimal unitPrice, decimal total, string? unit = null)
    {
        // Decimal equality ignores scale, so 1.0m and 1m both show only the total.
        if (quantity == decimal.One)
        {
            return PosState.Money(total);
        }
        // A null unit adds nothing; an empty unit adds a lone space.
        var qty = unit is null ? "" : " " + unit;
        // The parts are joined in the order quantity[ unit] × unit price = total. For example, 2.5
        // with "kg" gives Qty(2.5) + " kg × " + Money(price) + " = " + Money(total).
        return PosState.Qty(quantity) + qty + " × " + PosState.Money(unitPrice) + " = " + PosState.Money(total);
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "pos-list-foot");
        // Screen readers announce the new last product without taking focus.
        __builder.AddAttribute(2, "aria-live", "polite");
        __builder.AddMarkupContent(3, "<small>Último producto</small>");
        // Only LastName decides what shows. A null LastDetail just leaves the amount empty.
        if (LastName is not null)
        {
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "last");
            __builder.OpenElement(6, "strong");
            __builder.AddAttribute(7, "class", "name");
            __builder.AddContent(8, LastName);
            __builder.CloseElement();
            __builder.OpenElement(9, "span");
            __builder.AddAttribute(10, "class", "amt");
            __builder.AddContent(11, LastDetail);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.AddMarkupContent(12, "<div class=\"last\"><strong class=\"name muted\">—</strong></div>");
        }
        __builder.CloseElement();
    }
}
