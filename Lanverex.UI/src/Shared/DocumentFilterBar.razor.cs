using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Lanverex.UI.Shared;

/// <summary>
/// Barra de filtro de los listados de documentos: el periodo y el texto de
/// búsqueda, más lo que la pantalla ponga al lado. Trae además las ayudas para
/// leer el periodo, cortar el listado y normalizar el texto.
/// </summary>
public class DocumentFilterBar : ComponentBase
{
    /// <summary>Tope de filas de un listado.</summary>
    public const int Limit = 100;

    [Parameter] public bool ShowRange { get; set; } = true;

    /// <summary>
    /// One-way: the picker's changes go out only through RangeChanged. The parent has to pass the
    /// new Range back for the picker to show it.
    /// </summary>
    [Parameter] public DateRange? Range { get; set; }

    [Parameter] public EventCallback<DateRange?> RangeChanged { get; set; }

    [Parameter] public EventCallback<string?> SearchChanged { get; set; }

    [Parameter] public string? Placeholder { get; set; } = "Número o nombre";

    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Never set from a parameter, so the search box always starts empty. The parent learns the
    /// text only through the debounced callback.
    /// </summary>
    private string? _text;

    /// <summary>
    /// Los últimos 30 días, hasta hoy.
    /// </summary>
    public static DateRange Recent() =>
        new(DateTime.Today.AddDays(-29), DateTime.Today);

    /// <summary>Solo el día de inicio del rango, ya en fronteras de día.</summary>
    public static DateOnly? From(DateRange? range) => range?.Start is { } d ? DateOnly.FromDateTime(d) : null;

    /// <summary>Solo el día final del rango, ya en fronteras de día.</summary>
    public static DateOnly? To(DateRange? range) => range?.End is { } d ? DateOnly.FromDateTime(d) : null;

    /// <summary>
    /// Corta en <see cref="Limit"/> y dice si sobró algo.
    /// </summary>
    public static (IReadOnlyList<T> Rows, bool Cut) Cut<T>(IReadOnlyList<T> rows) =>
        rows.Count > Limit ? (rows.Take(Limit).ToList(), true) : (rows, false);

    /// <summary>
    /// El texto de búsqueda sin espacios a los lados, o null si está vacío.
    /// </summary>
    public static string? Text(string? search) =>
        string.IsNullOrWhiteSpace(search) ? null : search.Trim();

    private Task RangeChangedAsync(DateRange? range) => RangeChanged.InvokeAsync(range);

    /// <summary>
    /// Passes the raw text, which may be padded, empty or null after clearing; Text turns blank
    /// into null.
    /// </summary>
    private Task SearchAsync(string? text) => SearchChanged.InvokeAsync(text);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nx-toolbar nx-filterbar");
        // When ShowRange is false, sequence numbers 2–10 are simply skipped. The fixed numbers
        // keep diffs stable whether the picker is shown or not.
        if (ShowRange)
        {
            builder.OpenComponent<MudDateRangePicker>(2);
            builder.AddComponentParameter(3, "DateRange", Range);
            builder.AddComponentParameter(4, "DateRangeChanged", EventCallback.Factory.Create<DateRange?>(this, RangeChangedAsync));
            builder.AddComponentParameter(5, "Label", "Periodo");
            builder.AddComponentParameter(6, "Variant", Variant.Outlined);
            builder.AddComponentParameter(7, "Margin", Margin.Dense);
            builder.AddComponentParameter(8, "DateFormat", "dd/MM/yyyy");
            builder.AddComponentParameter(9, "Class", "nx-range");
            // Future days cannot be picked, matching Recent, which also ends today.
            builder.AddComponentParameter(10, "MaxDate", (DateTime?)DateTime.Today);
            builder.CloseComponent();
        }

        builder.OpenComponent<MudTextField<string>>(11);
        builder.AddComponentParameter(12, "Placeholder", Placeholder);
        builder.AddComponentParameter(13, "Adornment", Adornment.Start);
        builder.AddComponentParameter(14, "AdornmentIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27c1.2-1.4 1.82-3.31 1.48-5.34-.47-2.78-2.79-5-5.59-5.34-4.23-.52-7.79 3.04-7.27 7.27.34 2.8 2.56 5.12 5.34 5.59 2.03.34 3.94-.28 5.34-1.48l.27.28v.79l4.25 4.25c.41.41 1.08.41 1.49 0 .41-.41.41-1.08 0-1.49L15.5 14zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>");
        // Immediate updates the value while typing, which is what the debounce measures.
        builder.AddComponentParameter(15, "Immediate", true);
        // The search goes out once typing pauses for 350 ms, not on every keystroke.
        builder.AddComponentParameter(16, "DebounceInterval", 350d);
        builder.AddComponentParameter(17, "OnDebounceIntervalElapsed", EventCallback.Factory.Create<string?>(this, SearchAsync));
        builder.AddComponentParameter(18, "Variant", Variant.Outlined);
        builder.AddComponentParameter(19, "Margin", Margin.Dense);
        builder.AddComponentParameter(20, "Clearable", true);
        builder.AddComponentParameter(21, "Class", "grow");
        builder.AddComponentParameter(22, "Value", _text);
        // Only stores the text; the parent is told only when the debounce elapses.
        builder.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<string?>(this, value => _text = value));
        builder.CloseComponent();
        // The screen's own controls go after the search box, inside the same toolbar.
        builder.AddContent(24, ChildContent);
        builder.CloseElement();
    }
}
