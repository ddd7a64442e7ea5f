/*
 * Renders a ranking list of money values in the order given; nothing here sorts them. Each row has
 * an optional position number, a bar sized against the largest absolute value, and a detail line
 * with the item's stated percentage. An empty list renders only a muted text holding the Empty
 * message. Rows whose label starts with "Otros (" are styled as a catch-all and show an ellipsis
 * instead of a position.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using MudText = MudBlazor.MudText;

namespace Lanverex.UI.Shared;

/// <summary>
/// Lista de barras de ranking (<c>.nx-rankbars</c>): ordenada, con valor y porcentaje.
/// </summary>
public class NxRankBars : ComponentBase
{
    /// <summary>
    /// Value drives the bar width and SharePercent is only displayed, so the two do not have to
    /// agree.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<RankItem> Items { get; set; } = Array.Empty<RankItem>();
    /// <summary>Muestra el número de posición a la izquierda.</summary>
    [Parameter] public bool Ranked { get; set; } = true;
    [Parameter] public string Empty { get; set; } = "Sin datos en el periodo.";

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Returning early here also keeps Max from running on an empty sequence, where it would
        // throw.
        if (Items.Count == 0)
        {
            __builder.OpenComponent<MudText>(0);
            __builder.AddComponentParameter(1, "Class", "nx-text-muted");
            __builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(__b =>
            {
                __b.AddContent(3, Empty);
            }));
            __builder.CloseComponent();
            return;
        }
        // The largest absolute value becomes the 100% width, so negative values get bars by
        // magnitude. For example, values 200, -50 and 100 give top 200 and widths 100, 25 and 50.
        var top = Items.Max(i => Math.Abs(i.Value));
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "nx-rankbars " + (Ranked ? "" : "plain"));
        for (var idx = 0; idx < Items.Count; idx++)
        {
            var it = Items[idx];
            // When every value is zero, all bars get width 0 instead of dividing by zero.
            var pct = top == 0 ? 0 : (double)(Math.Abs(it.Value) / top) * 100;
            // La fila "Otros" no es una posición: se marca con «…» y otro tono,
            // para no competir con el ranking verdadero.
            var other = it.Label.StartsWith("Otros (", StringComparison.Ordinal);
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "nx-rankbar " + (other ? "other" : ""));
            __builder.AddAttribute(8, "title", $"{it.Label}: {PosState.Money(it.Value)} · {it.SharePercent:0.#} %");
            if (Ranked)
            {
                __builder.OpenElement(9, "span");
                __builder.AddAttribute(10, "class", "nx-rank");
                // The position is the list index plus one, so a catch-all row still uses up an
                // index, and any real row after it is numbered past it.
                __builder.AddContent(11, other ? "…" : (idx + 1).ToString());
                __builder.CloseElement();
            }
            __builder.OpenElement(12, "div");
            __builder.AddAttribute(13, "class", "body");
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "line");
            __builder.OpenElement(16, "span");
            __builder.AddAttribute(17, "class", "name");
            __builder.AddContent(18, it.Label);
            __builder.CloseElement();
            __builder.AddMarkupContent(19, "\n                        ");
            __builder.OpenElement(20, "strong");
            __builder.AddAttribute(21, "class", "nx-money");
            __builder.AddContent(22, PosState.Money(it.Value));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(23, "\n                    ");
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "track");
            __builder.OpenElement(26, "i");
            // The invariant culture keeps a dot as the decimal separator in the CSS width, which a
            // comma-decimal culture would make invalid.
            __builder.AddAttribute(27, "style", "width:" + pct.ToString("0.#", CultureInfo.InvariantCulture) + "%");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(28, "\n                    ");
            __builder.OpenElement(29, "div");
            __builder.AddAttribute(30, "class", "meta");
            __builder.OpenElement(31, "span");
            __builder.AddContent(32, it.Detail);
            __builder.CloseElement();
            __builder.AddMarkupContent(33, "\n                        ");
            __builder.OpenElement(34, "span");
            // Unlike the CSS width, this uses the current culture because it is display text.
            __builder.AddContent(35, it.SharePercent.ToString("0.#"));
            __builder.AddContent(36, " %");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
