using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lanverex.UI.Pos;

/// <summary>Teclado numérico en pantalla de los paneles del POS: cada tecla escribe en el valor y el foco
/// vuelve al campo que el teclado acompaña (<see cref="Target"/>).</summary>
public class NumPad : ComponentBase
{
    [Inject] private PosJs Js { get; set; } = default!;

    [Parameter] public string Value { get; set; } = string.Empty;
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    /// <summary>Sin decimales la tecla de la coma no aparece (los montos van en enteros).</summary>
    [Parameter] public bool AllowDecimal { get; set; } = true;
    /// <summary>Selector del campo que recibe el foco después de cada tecla.</summary>
    [Parameter] public string? Target { get; set; }

    private async Task PressAsync(string key)
    {
        var value = Value ?? string.Empty;
        value = key switch
        {
            "⌫" => value.Length > 0 ? value[..^1] : value,
            "C" => string.Empty,
            "," when value.Contains(',') || value.Contains('.') => value,
            _ => value + key,
        };
        await ValueChanged.InvokeAsync(value);
        if (Target is not null) await Js.FocusAsync(Target);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        string[] keys = ["7", "8", "9", "4", "5", "6", "1", "2", "3", AllowDecimal ? "," : "C", "0", "⌫"];
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pos-numpad");
        foreach (var key in keys)
        {
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "tabindex", "-1");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PressAsync(key)));
            builder.AddContent(6, key);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
