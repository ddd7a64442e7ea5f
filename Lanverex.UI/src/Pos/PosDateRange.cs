using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lanverex.UI.Pos;

/// <summary>Selector rápido de periodo del POS: rangos predefinidos (hoy, 7, 30 días) o fechas exactas.
/// Devuelve el rango VIGENTE — el del día mientras no se cambie, para que el periodo por defecto de una
/// pantalla sea siempre hoy aunque el componente viva entre días. Sin HTTP ni servicios: el host consulta.</summary>
public class PosDateRange : ComponentBase
{
    /// <summary>
    /// Any key other than "today" and "custom" must be an integer day count, because For parses it.
    /// A non-numeric key would throw FormatException.
    /// </summary>
    private static readonly (string Key, string Label)[] Ranges =
        { ("today", "Hoy"), ("7", "7 días"), ("30", "30 días"), ("custom", "Fechas…") };

    private string _range = "today";
    /// <summary>
    /// These only matter for "custom". They start at the day the component was created, not the day
    /// "Fechas…" is picked.
    /// </summary>
    private DateOnly _from = DateOnly.FromDateTime(DateTime.Today), _to = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>Se dispara al cambiar el periodo (el host vuelve a cargar con <see cref="Current"/>).</summary>
    [Parameter] public EventCallback OnChange { get; set; }

    /// <summary>Rango vigente, listo para la consulta (ambos días incluidos).</summary>
    public (DateOnly From, DateOnly To) Current => For(_range, _from, _to);

    /// <summary>El rango del día completo — el inicial de las pantallas historiales (caja, ventas…).</summary>
    public static (DateOnly From, DateOnly To) Today => For("today", default, default);

    /// <summary>
    /// The N-day ranges include today. For "7" on day 10: From = 10 + 1 − 7 = day 4, To = day 10,
    /// which is 7 days.
    /// </summary>
    private static (DateOnly From, DateOnly To) For(string range, DateOnly from, DateOnly to)
    {
        // This is read on every call, so a component left open past midnight moves "today" and the
        // N-day ranges to the new day. "custom" ignores it.
        var today = DateOnly.FromDateTime(DateTime.Now);
        return range switch
        {
            "today" => (today, today),
            "custom" => (from, to),
            _ => (today.AddDays(1 - int.Parse(range, CultureInfo.InvariantCulture)), today),
        };
    }

    private Task SetRangeAsync(string key)
    {
        // Switching to "custom" keeps whatever _from/_to were last set.
        _range = key;
        return OnChange.InvokeAsync();
    }

    private Task SetDateAsync(bool from, object? value)
    {
        // A date input's value is yyyy-MM-dd. An empty or unparsable value keeps the previous date
        // and fires no OnChange.
        if (!DateOnly.TryParse(value?.ToString(), CultureInfo.InvariantCulture, out var d))
        {
            return Task.CompletedTask; // <input type="date"> vacío o no válido.
        }
        if (from)
        {
            _from = d;
        }
        else
        {
            _to = d;
        }
        // This keeps From ≤ To. For example, From set to day 12 while To is day 8 becomes 8..12.
        if (_from > _to)
        {
            (_from, _to) = (_to, _from);
        }
        return OnChange.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        foreach (var (key, label) in Ranges)
        {
            __builder.OpenElement(0, "button");
            __builder.AddAttribute(1, "type", "button");
            __builder.AddAttribute(2, "class", _range == key ? "on" : "");
            __builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRangeAsync(key)));
            __builder.AddContent(4, label);
            __builder.CloseElement();
        }
        if (_range == "custom")
        {
            __builder.OpenElement(5, "span");
            __builder.AddAttribute(6, "class", "doc-dates");
            __builder.OpenElement(7, "input");
            __builder.AddAttribute(8, "type", "date");
            __builder.AddAttribute(9, "class", "pos-input");
            __builder.AddAttribute(10, "aria-label", "Desde");
            // A date input only accepts the yyyy-MM-dd format in value, min and max.
            __builder.AddAttribute(11, "value", _from.ToString("yyyy-MM-dd"));
            // max and min limit each picker to the other's date. The swap above covers typed or
            // out-of-range values.
            __builder.AddAttribute(12, "max", _to.ToString("yyyy-MM-dd"));
            __builder.AddAttribute(13, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetDateAsync(true, e.Value)));
            __builder.CloseElement();
            __builder.AddMarkupContent(14, "\r\n        ");
            __builder.AddMarkupContent(15, "<span>a</span>\r\n        ");
            __builder.OpenElement(16, "input");
            __builder.AddAttribute(17, "type", "date");
            __builder.AddAttribute(18, "class", "pos-input");
            __builder.AddAttribute(19, "aria-label", "Hasta");
            __builder.AddAttribute(20, "value", _to.ToString("yyyy-MM-dd"));
            __builder.AddAttribute(21, "min", _from.ToString("yyyy-MM-dd"));
            __builder.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetDateAsync(false, e.Value)));
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
