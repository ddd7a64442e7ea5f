using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Reports;

/// <summary>Barra "análisis por período" reutilizable: un <b>rango de fechas libre</b> (siempre
/// disponible) más <b>accesos rápidos de períodos comunes</b> como chips.
///
/// <para>NO conoce la API ni el dominio: el host (página de análisis) la usa dentro de un
/// <c>MudForm</c> y convierte el <see cref="MudBlazor.DateRange"/> en parámetros de su filtro.
/// El slot (<see cref="ChildContent"/>) acepta la fila de controles out-of-the-box del resto.</para></summary>
public partial class AnalysisPeriodBar : ComponentBase
{
    /// <summary>Rango inicial (por defecto: el mes en curso). Two-way con <c>@bind-Range</c>.</summary>
    [Parameter] public DateRange Range { get; set; } = Of("month");

    /// <summary>Se dispara al cambiar el rango (chip o selector libre).</summary>
    [Parameter] public EventCallback<DateRange> RangeChanged { get; set; }

    /// <summary>Controles adicionales a la derecha (p. ej. desglose, acumular).</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Each key must match a case in Of; an unmatched key silently falls back to the current month.
    /// </summary>
    private static readonly (string Key, string Label)[] Presets =
    [
        ("month", "Este mes"),
        ("last-month", "Mes anterior"),
        ("30", "Últimos 30 días"),
        ("quarter", "Este trimestre"),
        ("year", "Este año"),
    ];

    // Preset activo (por defecto "month" = el rango inicial); null cuando el rango viene del
    // selector libre.
    private string? _preset = "month";

    /// <summary>Rango de un preset por su clave; desconocido → mes en curso (el rango que
    /// cargan al abrir cada tab). Statico para que el host inicialice su Range SIN volver a
    /// disparar RangeChanged en el primer render.</summary>
    public static DateRange Of(string preset)
    {
        // Computed on every call, so the ranges follow the date on the machine running the
        // component.
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // Quarter start is ((Month - 1) / 3) * 3 + 1, so August (8) gives 7 / 3 = 2, then 2 * 3 +
        // 1 = July 1. "30" runs from today - 29 through today, 30 days counting both ends.
        return preset switch
        {
            "last-month" => new DateRange(monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            "30" => new DateRange(today.AddDays(-29), today),
            "quarter" => new DateRange(new DateTime(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1), today),
            "year" => new DateRange(new DateTime(today.Year, 1, 1), today),
            _ => new DateRange(monthStart, today),
        };
    }

    private Task PresetChanged(string? preset)
    {
        _preset = preset;
        // A null selection clears the chip but raises nothing, so the host keeps its current
        // range.
        return preset is null ? Task.CompletedTask : RangeChanged.InvokeAsync(Of(preset));
    }

    /// <summary>El rango cambió por el selector libre → no hay preset asociado: se deselecciona
    /// el chip (el host refresca con el rango nuevo).</summary>
    private Task OnRangeChanged(DateRange range)
    {
        _preset = null;
        return RangeChanged.InvokeAsync(range);
    }
}
