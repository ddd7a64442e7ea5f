using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pos;

/// <summary>Diálogo modal del POS en vueltas visuales: encabezado (título + subtítulo opcional + cerrar), cuerpo
/// scrollable y pie opcional. ChildContent es el listado (PosList...), Footer los controles del diálogo.
/// No conoce servicios — el host le pasa lo que pinta.</summary>
public class PosModal : ComponentBase
{
    /// <summary>Título del encabezado — por lo regular el nombre o trayecto del documento.</summary>
    [Parameter, EditorRequired]
    public string Title { get; set; } = string.Empty;

    /// <summary>Dato secundario a la derecha del título (caja, periodo, fecha, estado). Acepta texto plano.
    /// Si el detalle muestra el número del documento, usar <see cref="NumberKind"/> + <see cref="Number"/>
    /// en su lugar: el chip con copiar es el mismo que en toda la app.</summary>
    [Parameter] public string? Subtitle { get; set; }

    /// <summary>Ancho del diálogo — más ancho que el resto del POS cuando repite la tabla completa de un
    /// documento.</summary>
    [Parameter] public bool Wide { get; set; }

    /// <summary>Cuerpo — el listado del diálogo (PosListFoot, productos/items del documento).</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>Pie — acciones del diálogo.</summary>
    [Parameter] public RenderFragment? Footer { get; set; }

    /// <summary>Cierre por la ✕ del encabezado (también Esc, que el host atiende).</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>Tipo del número para el chip ‹cód›+copiar del encabezado; nula cuando el documento o la
    /// consulta todavía no tienen número.</summary>
    [Parameter] public NumberedDocument? NumberKind { get; set; }

    /// <summary>El número del documento — se muestra y copia como el de cualquier otro documento de
    /// la app (DocNumber); nulo mientras el número todavía no llega.</summary>
    [Parameter] public string? Number { get; set; }

    /// <summary>
    /// The modal renders inline, so it shows only while the host includes it in its markup.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The backdrop has no click handler. Only the ✕ button below raises OnClose here.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "pos-modal-backdrop");
        __builder.OpenElement(2, "section");
        // When Wide is false, the trailing space in the class list is harmless.
        __builder.AddAttribute(3, "class", "pos-modal " + (Wide ? "wide" : ""));
        __builder.AddAttribute(4, "role", "dialog");
        __builder.AddAttribute(5, "aria-modal", "true");
        // role="dialog" needs an accessible name, so the title is used.
        __builder.AddAttribute(6, "aria-label", Title);
        __builder.OpenElement(7, "header");
        __builder.AddAttribute(8, "class", "pos-modal-head");
        __builder.OpenElement(9, "h2");
        __builder.AddContent(10, Title);
        __builder.CloseElement();
        if (Subtitle is not null)
        {
            __builder.OpenElement(11, "span");
            __builder.AddAttribute(12, "class", "pos-modal-sub");
            __builder.AddContent(13, Subtitle);
            __builder.CloseElement();
        }
        // The chip appears if either the kind or the number is set. The other value may then reach
        // DocNumber as null.
        if (NumberKind.HasValue || Number is not null)
        {
            __builder.OpenComponent<DocNumber>(14);
            __builder.AddComponentParameter(15, "Kind", NumberKind);
            __builder.AddComponentParameter(16, "Value", Number);
            __builder.CloseComponent();
        }
        __builder.OpenElement(17, "button");
        __builder.AddAttribute(18, "type", "button");
        __builder.AddAttribute(19, "class", "pos-icon-btn");
        __builder.AddAttribute(20, "aria-label", "Cerrar (Esc)");
        // Esc is the host's job; this only wires the ✕ button.
        __builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        __builder.AddMarkupContent(22, "✕");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(23, "\n        ");
        __builder.OpenElement(24, "div");
        __builder.AddAttribute(25, "class", "pos-modal-body");
        // The body div is always rendered so the layout stays the same. A null ChildContent just
        // leaves it empty.
        __builder.AddContent(26, ChildContent);
        __builder.CloseElement();
        if (Footer is not null)
        {
            __builder.OpenElement(27, "footer");
            __builder.AddAttribute(28, "class", "pos-modal-foot");
            __builder.AddContent(29, Footer);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
