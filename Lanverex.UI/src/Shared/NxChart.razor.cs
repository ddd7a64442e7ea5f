using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Lanverex.Contracts;
using Lanverex.UI.Pos;

namespace Lanverex.UI.Shared;

/// <summary>
/// Gráfica embebible de área (relleno + línea) o barras, trazada con contenedores
/// HTML y un SVG para las líneas.
/// </summary>
/// <remarks>
/// Serie actual siempre presente; la de comparación es opcional. Los valores
/// <c>null</c> dejan hueco en la línea.
/// </remarks>
public class NxChart : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<NxChartPoint> Points { get; set; } = Array.Empty<NxChartPoint>();
    [Parameter] public NxChartKind Kind { get; set; }
    /// <summary>Alto de la zona de trazado (valor CSS).</summary>
    [Parameter] public string Height { get; set; } = "150px";
    /// <summary>Leyendas de las dos series. Sin leyenda no hay comparación.</summary>
    [Parameter] public string? SeriesLabel { get; set; }
    [Parameter] public string? CompareLabel { get; set; }
    /// <summary>Máx. aproximado de etiquetas del eje X; la primera y la última se
    /// muestran siempre.</summary>
    [Parameter] public int MaxXLabels { get; set; } = 6;
    /// <summary>Variante para fondos oscuros (clase <c>on-dark</c>).</summary>
    [Parameter] public bool OnDark { get; set; }
    [Parameter] public string AriaLabel { get; set; } = "Gráfica";
    /// <summary>Escala el eje Y al techo de la serie actual (×1,5, acotado por la de
    /// comparación) en lugar del máximo de ambas series.</summary>
    [Parameter] public bool ScaleByValue { get; set; }
    /// <summary>Índice de la barra a resaltar (p. ej. el mejor día). <c>null</c> = ninguna.</summary>
    [Parameter] public int? Highlight { get; set; }

    /// <summary>Techo del eje Y. Con <c>ScaleByValue</c> es el de la serie actual con
    /// margen y acotado por la de comparación.</summary>
    private decimal ScaleMax()
    {
        // Missing values count as zero, and DefaultIfEmpty keeps Max from throwing on an empty
        // list, so an empty chart scales from 0.
        var current = Points.Select(p => p.Value ?? 0).DefaultIfEmpty().Max();
        var compare = Points.Select(p => p.Compare ?? 0).DefaultIfEmpty().Max();
        // Example: current 200 and compare 1000 give max(200, min(1000, 300)) = 300, which leaves
        // taller compare bars clipped. With no positive current value, the larger of the two
        // series is used.
        return ScaleByValue && current > 0
            ? Math.Max(current, Math.Min(compare, current * 1.5m))
            : Math.Max(current, compare);
    }

    /// <summary>Último punto con valor de la serie <b>actual</b>: ahí se cierra el
    /// relleno del área.</summary>
    private int LastValueIndex => Points.Select((p, i) => (p, i)).LastOrDefault(x => x.p.Value is not null).i;

    /// <summary>Coordenada X en la caja <c>1000 × 100</c> del SVG.</summary>
    private string X(int i) => (i * 1000d / Math.Max(1, Points.Count - 1)).ToString("0.#", Inv);

    /// <summary>Trazo de los puntos con valor, escalados al techo. Los <c>x</c> son los
    /// índices del punto: un hueco se ve, no desplaza la línea.</summary>
    private string? Line(Func<NxChartPoint, decimal?> pick, decimal max)
    {
        var pts = Points.Select((p, i) => (v: pick(p), x: i))
            .Where(p => p.v is not null)
            .ToList();
        // SVG y grows downward, so y is 100 minus the share of the ceiling: 60 on a ceiling of 300
        // gives 80. Fewer than two values return null, and no line is drawn.
        return pts.Count < 2 ? null
            : string.Join(' ', pts.Select(p => $"{X(p.x)},{(100d - (double)(p.v!.Value / max) * 100).ToString("0.#", Inv)}"));
    }

    /// <summary>Porcentaje del techo, acotado a 0–100, para posiciones CSS.</summary>
    private static string Pct(decimal v, decimal max)
        => Math.Clamp((double)(v / max) * 100d, 0d, 100d).ToString("0.##", Inv) + "%";

    /// <summary>Texto del tooltip: valor actual y, si lo hay, el comparado.</summary>
    private string Tip(NxChartPoint p)
    {
        // Detail takes precedence over Label. A missing value is shown as zero money.
        var text = (p.Detail ?? p.Label) + ": " + PosState.Money(p.Value ?? 0);
        return p.Compare is { } compare
            ? $"{text} · {CompareLabel}: {PosState.Money(compare)}"
            : text;
    }

    /// <summary>Cultura del país para los montos del eje.</summary>
    private static System.Globalization.CultureInfo Culture => Contracts.CountryFormat.Culture;
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Techo "bonito" del eje Y: el menor paso de la lista (× potencia de 10)
    /// que cubre el máximo.</summary>
    private static decimal NiceMax(decimal max)
    {
        // Zero or negative data still gets a fixed nonzero ceiling, so later divisions by max
        // never hit zero.
        if (max <= 0) return 100_000m;
        // Example: 3700 gives order 1000 and returns 4000, while 1000 returns itself.
        var order = (decimal)Math.Pow(10, Math.Floor(Math.Log10((double)max)));
        foreach (var step in new[] { 1m, 2m, 2.5m, 3m, 4m, 5m, 6m, 8m, 10m })
            if (step * order >= max) return step * order;
        return 10m * order;
    }

    /// <summary>Cuatro marcas del eje Y: base, un tercio, dos tercios y el techo.</summary>
    private static decimal[] Ticks(decimal max) => [0m, max / 3, max * 2 / 3, max];

    /// <summary>Etiqueta compacta del eje: millones con " M", miles con " mil" y los
    /// montos pequeños con el signo del país.</summary>
    public static string Format(decimal v) => v switch
    {
        >= 1_000_000m => Contracts.CountryFormat.Legal.Symbol + " " + (v / 1_000_000m).ToString(v % 1_000_000m == 0 ? "0" : "0.#", Culture) + " M",
        >= 1000 => Contracts.CountryFormat.Legal.Symbol + " " + (v / 1000).ToString("0", Culture) + " mil",
        0 => "$ 0",
        _ => Contracts.CountryFormat.Legal.Symbol + " " + v.ToString("0", Culture),
    };

    /// <summary>Alineado del tooltip en los bordes (<c>start</c>/<c>end</c>) para que
    /// salga hacia dentro y no se corte.</summary>
    private static string Side(int index, int count)
        => count < 3 ? "" : (index * 3 < count ? "start" : (index * 3 < count * 2 ? "" : "end"));

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var count = Points.Count;
        var max = NiceMax(ScaleMax());
        // Thirds of the ceiling are not always round: 4000 gives 1333.3 and 2666.7, which Format
        // rounds for display.
        var ticks = Ticks(max);
        // Example: 30 points with 6 labels give a step of 5.
        var labelStep = Math.Max(1, (int)Math.Ceiling((double)count / MaxXLabels));

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "nx-chart " + (OnDark ? "on-dark" : "") + " " + (Kind == NxChartKind.Bars ? "bars" : "area"));
        __builder.AddAttribute(2, "role", "img");
        __builder.AddAttribute(3, "aria-label", AriaLabel);

        // The legend appears only with a series label and at least one compare value.
        if (SeriesLabel is not null && Points.Any(p => p.Compare is not null))
        {
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "nx-chart-legend");
            __builder.OpenElement(6, "span");
            __builder.AddMarkupContent(7, "<i class=\"sw now\"></i>");
            __builder.AddContent(8, SeriesLabel);
            __builder.CloseElement();
            __builder.AddMarkupContent(9, "\r\n            ");
            __builder.OpenElement(10, "span");
            __builder.AddMarkupContent(11, "<i class=\"sw cmp\"></i>");
            __builder.AddContent(12, CompareLabel);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "nx-chart-body");
        __builder.AddAttribute(15, "style", "height:" + Height);

        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "class", "nx-chart-y");
        foreach (var tick in ticks)
        {
            __builder.OpenElement(18, "span");
            __builder.AddAttribute(19, "style", "bottom:" + Pct(tick, max));
            __builder.AddContent(20, Format(tick));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(21, "\r\n        ");

        __builder.OpenElement(22, "div");
        __builder.AddAttribute(23, "class", "nx-chart-plot");
        foreach (var tick in ticks)
        {
            __builder.OpenElement(24, "i");
            __builder.AddAttribute(25, "class", "nx-chart-grid " + (tick == 0 ? "base" : ""));
            __builder.AddAttribute(26, "style", "bottom:" + Pct(tick, max));
            __builder.CloseElement();
        }

        // An area needs two points to span the width. A single-point area renders only the grid.
        if (Kind == NxChartKind.Area && count >= 2)
        {
            __builder.OpenElement(27, "svg");
            __builder.AddAttribute(28, "viewBox", "0 0 1000 100");
            __builder.AddAttribute(29, "preserveAspectRatio", "none");
            __builder.AddAttribute(30, "aria-hidden", "true");
            // The compare line is emitted first so the current series paints over it.
            var compareLine = Line(p => p.Compare, max);
            if (compareLine is not null)
            {
                __builder.OpenElement(31, "polyline");
                __builder.AddAttribute(32, "class", "cmp");
                __builder.AddAttribute(33, "points", compareLine);
                __builder.CloseElement();
            }
            var nowLine = Line(p => p.Value, max);
            if (nowLine is not null)
            {
                __builder.OpenElement(34, "polygon");
                __builder.AddAttribute(35, "class", "fill");
                // The fill drops to the baseline at X(0) and at the last current value, so it
                // never runs under trailing gaps. LastValueIndex is sound here because a non-null
                // line needs two values.
                __builder.AddAttribute(36, "points", $"{X(0)},100 {nowLine} {X(LastValueIndex)},100");
                __builder.CloseElement();
                __builder.AddMarkupContent(37, "\r\n                        ");
                __builder.OpenElement(38, "polyline");
                __builder.AddAttribute(39, "class", "now");
                __builder.AddAttribute(40, "points", nowLine);
                __builder.CloseElement();
            }
            __builder.CloseElement();

            for (var i = 0; i < count; i++)
            {
                var point = Points[i];
                if (point.Value is not { } value) continue;
                var last = i == LastValueIndex;
                __builder.OpenElement(41, "span");
                // Side splits points into thirds. With 6 points, indices 0–1 get start, 2–3 get
                // nothing and 4–5 get end. Under 3 points, none of them get a class.
                __builder.AddAttribute(42, "class", "nx-chart-dot " + (last ? "last" : "") + " " + Side(i, count));
                __builder.AddAttribute(43, "tabindex", "0");
                // count is at least 2 in this branch, so this percentage is X() rescaled from 1000
                // to 100. Invariant culture keeps CSS decimals as dots.
                __builder.AddAttribute(44, "style", "left:" + (i * 100d / (count - 1)).ToString("0.##", Inv) + "%; bottom:" + Pct(value, max));
                __builder.OpenElement(45, "span");
                __builder.AddAttribute(46, "class", "tip");
                __builder.AddContent(47, Tip(point));
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        else if (Kind == NxChartKind.Bars)
        {
            __builder.OpenElement(48, "div");
            __builder.AddAttribute(49, "class", "nx-chart-cols");
            for (var i = 0; i < count; i++)
            {
                var point = Points[i];
                __builder.OpenElement(50, "div");
                __builder.AddAttribute(51, "class", "nx-chart-col " + (Highlight == i ? "peak" : "") + " " + Side(i, count));
                __builder.AddAttribute(52, "tabindex", "0");
                if (point.Compare is { } compare)
                {
                    __builder.OpenElement(53, "i");
                    // Pct clamps compare heights at 100%, and over marks the bars that pass the
                    // ceiling, which ScaleByValue allows.
                    __builder.AddAttribute(54, "class", "ghost " + (compare > max ? "over" : ""));
                    __builder.AddAttribute(55, "style", "height:" + Pct(compare, max));
                    __builder.CloseElement();
                }
                __builder.OpenElement(56, "i");
                __builder.AddAttribute(57, "class", "bar");
                __builder.AddAttribute(58, "style", "height:" + Pct(point.Value ?? 0, max));
                __builder.CloseElement();
                __builder.AddMarkupContent(59, "\r\n                            ");
                __builder.OpenElement(60, "span");
                __builder.AddAttribute(61, "class", "tip");
                __builder.AddContent(62, Tip(point));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(63, "\r\n    ");

        __builder.OpenElement(64, "div");
        __builder.AddAttribute(65, "class", "nx-chart-x");
        for (var i = 0; i < count; i++)
        {
            // Intermediate labels are dropped when they fall within half a step of the last one.
            // With step 5, 28 points hide index 25 (2 left), while 30 points keep it (4 left).
            var show = i == 0 || i == count - 1 || (i % labelStep == 0 && count - 1 - i >= labelStep / 2d);
            if (!show) continue;
            // Bar labels sit at the column center, so 4 bars put index 0 at 12.5%. Area labels sit
            // on the point, and a lone point goes at 50%.
            var left = Kind == NxChartKind.Bars
                ? (i + 0.5) * 100d / count
                : count == 1 ? 50d : i * 100d / (count - 1);
            __builder.OpenElement(66, "span");
            // Only area labels touch the 0% and 100% edges, so only they get first/last classes.
            __builder.AddAttribute(67, "class", i == 0 && Kind == NxChartKind.Area ? "first" : i == count - 1 && Kind == NxChartKind.Area ? "last" : "");
            __builder.AddAttribute(68, "style", "left:" + left.ToString("0.##", Inv) + "%");
            __builder.AddContent(69, Points[i].Label);
            __builder.CloseElement();
        }
        __builder.CloseElement();

        __builder.CloseElement();
    }
}
