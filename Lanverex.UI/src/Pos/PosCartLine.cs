using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lanverex.UI.Pos;

/// <summary>Línea del "ticket" del POS en vueltas visuales: miniatura del producto + nombre + detalle +
/// controles — o, seleccionada, filas propias para los controles de edición (precio/tipo de IGV). No conoce
/// el carrito: el host le pasa el resumen como fragmentos y recibe el click de selección.</summary>
public class PosCartLine : ComponentBase
{
    /// <summary>Título de la línea (obligatorio).</summary>
    [Parameter, EditorRequired]
    public string Name { get; set; } = "";

    /// <summary>Miniatura; si falta, se muestran las iniciales del nombre (ver
    /// <see cref="Initials"/>).</summary>
    [Parameter] public string? ImageUrl { get; set; }

    /// <summary>Línea del ticket en edición — la destaca sutil.</summary>
    [Parameter] public bool Selected { get; set; }

    [Parameter] public string? Class { get; set; }

    /// <summary>Detalles inline bajo el nombre (cantidad × precio = total). El host arma el texto.</summary>
    [Parameter] public RenderFragment? Details { get; set; }

    /// <summary>Controles de la fila (cantidad, precio editado).</summary>
    [Parameter] public RenderFragment? Controls { get; set; }

    /// <summary>Controles propios bajo el nombre cuando la línea está seleccionada (editar precio,
    /// tipo de IGV…). Se oculta si <see cref="Selected"/> es falso.</summary>
    [Parameter] public RenderFragment? Actions { get; set; }

    /// <summary>Click de la fila — el host selecciona/deselecciona según su criterio.</summary>
    [Parameter] public EventCallback OnSelect { get; set; }

    /// <summary>Inicial(es) del nombre: 'Pan portugués' → 'PP'; una palabra → su primera letra. Para los
    /// productos sin miniatura.</summary>
    public static string Initials(string name) =>
        string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(2).Select(w => char.ToUpperInvariant(w[0])));

    /// <summary>
    /// Sequence numbers are fixed per source position so Blazor can diff renders. Branches that
    /// replace each other (img vs span) need different numbers, and none may be computed at run
    /// time.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // Example: Selected with Class "x" gives "pos-line selected x". When unselected with no
        // Class, the leftover spaces are harmless in a class list.
        __builder.AddAttribute(1, "class", "pos-line " + (Selected ? "selected" : "") + " " + Class);
        __builder.AddAttribute(2, "role", "listitem");
        // The whole row is clickable, including Details and Controls. Only the Actions block below
        // stops the click from reaching the host.
        __builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSelect));
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "pos-line-thumb");
        if (ImageUrl is not null)
        {
            __builder.OpenElement(6, "img");
            __builder.AddAttribute(7, "src", ImageUrl);
            // An alt with no value marks the thumbnail as decorative. The product name is already
            // in the row text.
            __builder.AddAttribute(8, "alt");
            __builder.AddAttribute(9, "loading", "lazy");
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(10, "span");
            // The name is split on spaces only. An empty or all-space name yields "", so the span
            // is left blank.
            __builder.AddContent(11, Initials(Name));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\n    ");
        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "pos-line-main");
        __builder.OpenElement(15, "div");
        __builder.AddAttribute(16, "class", "name");
        __builder.AddContent(17, Name);
        __builder.CloseElement();
        if (Details is not null)
        {
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", "meta");
            __builder.AddContent(20, Details);
            __builder.CloseElement();
        }
        if (Controls is not null)
        {
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "class", "pos-line-ctrl");
            __builder.AddContent(23, Controls);
            __builder.CloseElement();
        }
        // Actions render only while Selected, even if the host always passes them.
        if (Selected && Actions is not null)
        {
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "pos-line-actions");
            // Without this, a tap on an editing control would bubble to the row's onclick and make
            // the host toggle the selection again.
            WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 26, "onclick", true);
            __builder.AddContent(27, Actions);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
