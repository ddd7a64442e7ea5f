/*
 * Renders a row of KPI cards, each showing the current value, the percentage change against the
 * previous period and the previous value. A null Items means the data is still loading and yields
 * five skeleton cards, while an empty list renders only the empty container. Value formats both
 * the current and the previous figure according to the KPI's kind. Inverse only adds a CSS class
 * to cards whose label it contains.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;

namespace Lanverex.UI.Pages.Reports;

/// <summary>Tarjetas KPI con la comparación de dos periodos: valor y variación vs el anterior.</summary>
public class CompareKpiCards : ComponentBase
{
    /// <summary>
    /// SVG path markup for MudIcon; one of the three constants is picked by the sign of the change.
    /// </summary>
    private const string UpIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M13 19V7.83l4.88 4.88c.39.39 1.03.39 1.42 0 .39-.39.39-1.02 0-1.41l-6.59-6.59c-.39-.39-1.02-.39-1.41 0l-6.6 6.58c-.39.39-.39 1.02 0 1.41.39.39 1.02.39 1.41 0L11 7.83V19c0 .55.45 1 1 1s1-.45 1-1z\"/>";
    private const string DownIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 5v11.17l-4.88-4.88c-.39-.39-1.03-.39-1.42 0-.39.39-.39 1.02 0 1.41l6.59 6.59c.39.39 1.02.39 1.41 0l6.59-6.59c.39-.39.39-1.02 0-1.41-.39-.39-1.02-.39-1.41 0L13 16.17V5c0-.55-.45-1-1-1s-1 .45-1 1z\"/>";
    private const string FlatIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13H6c-.55 0-1-.45-1-1s.45-1 1-1h12c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";

    [Parameter] public IReadOnlyList<CompareKpi>? Items { get; set; }

    /// <summary>Indicadores en los que subir NO es bueno (se pinta al revés).</summary>
    [Parameter] public IReadOnlyCollection<string> Inverse { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Money kinds go through PosState.Money; every other kind groups digits and keeps up to two
    /// decimals in CountryFormat.Culture, so 1234.567 becomes 1,234.57 under a culture that groups
    /// with commas.
    /// </summary>
    internal static string Value(ExportColumnKind kind, decimal v) => kind == ExportColumnKind.Money
        ? PosState.Money(v)
        : v.ToString("#,0.##", CountryFormat.Culture);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nx-analysis-kpis");
        // Null is the loading state, distinct from an empty list, which renders no cards at all.
        if (Items is null)
        {
            for (var i = 0; i < 5; i++)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "nx-card nx-analysis-kpi");
                builder.OpenComponent<MudSkeleton>(4);
                builder.AddComponentParameter(5, "Width", "60%");
                builder.CloseComponent();
                builder.OpenComponent<MudSkeleton>(6);
                builder.AddComponentParameter(7, "Height", "32px");
                builder.CloseComponent();
                builder.CloseElement();
            }
        }
        else
        {
            foreach (var kpi in Items)
            {
                var change = kpi.ChangePercent;
                builder.OpenElement(8, "div");
                // A card whose label appears in Inverse gets the extra inverse class; the up/down
                // class below is still set by the raw sign.
                builder.AddAttribute(9, "class", "nx-card nx-analysis-kpi " + (Inverse.Contains(kpi.Label) ? "inverse" : ""));

                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "label");
                builder.AddContent(12, kpi.Label);
                builder.CloseElement();

                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "value");
                builder.AddContent(16, Value(kpi.Kind, kpi.Current));
                builder.CloseElement();

                builder.OpenElement(18, "span");
                // A null change and a zero change both map to flat; otherwise the sign picks up or
                // down.
                builder.AddAttribute(19, "class", "change " + (change is null or 0 ? "flat" : change > 0 ? "up" : "down"));
                if (change is decimal pct)
                {
                    builder.OpenComponent<MudIcon>(20);
                    builder.AddComponentParameter(21, "Icon", pct > 0 ? UpIcon : pct < 0 ? DownIcon : FlatIcon);
                    builder.AddComponentParameter(22, "Style", "font-size:.95rem");
                    builder.CloseComponent();
                    // Only the magnitude is printed, and the sign is carried by the class and
                    // icon: -12.34 shows as "12.3 %" with the down icon.
                    builder.AddContent(23, $"{Math.Abs(pct):0.#} %");
                }
                else
                {
                    // Without a percentage there is no icon, only this text, but the previous
                    // value is still rendered after it.
                    builder.AddMarkupContent(24, "<span>Sin dato anterior</span>");
                }

                // Opened before the change span is closed, so the previous value sits inside that
                // span.
                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "class", "prev");
                builder.AddContent(27, "antes ");
                builder.AddContent(28, Value(kpi.Kind, kpi.Previous));
                builder.CloseElement();

                // Closes the change span first, then the card div on the next line.
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }
}
