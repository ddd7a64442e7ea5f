/*
 * Wraps a text field set up for email input and passes every keystroke through
 * ContactInput.CleanEmail before it reaches the parent. It shows ContactInput.EmailProblem's
 * result as the live validation message. The parent owns the value through the Value/ValueChanged
 * pair: the field shows Value and reports raw text to OnChanged. The cleaned result goes back out
 * through ValueChanged and returns as Value on the next render.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Shared;

/// <summary>
/// Campo de correo con la misma limpieza y señal de siempre: entrega el valor
/// limpio y, mientras se teclea, avisa si aún no está listo para guardar.
/// </summary>
public class EmailField : ComponentBase
{
    /// <summary>
    /// Shown as is. This component never writes it, so what appears depends on the parent storing
    /// what ValueChanged sends back.
    /// </summary>
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }

    [Parameter] public string Label { get; set; } = "Correo";
    [Parameter] public string? HelperText { get; set; }
    [Parameter] public string? Placeholder { get; set; }

    [Parameter] public bool Required { get; set; }
    [Parameter] public string RequiredError { get; set; } = "Obligatorio";

    /// <summary>
    /// Handed to the text field as its input limit, with a default of 150 characters.
    /// </summary>
    [Parameter] public int MaxLength { get; set; } = 150;
    [Parameter] public bool AutoFocus { get; set; }

    [Parameter] public Variant Variant { get; set; } = Variant.Outlined;
    [Parameter] public Margin Margin { get; set; } = Margin.Dense;
    [Parameter] public string? Class { get; set; }
    [Parameter] public string? Style { get; set; }

    /// <summary>
    /// Normalises empty to null: if cleaning leaves no characters, the parent receives null rather
    /// than an empty string, so an emptied field reads as no value. CleanEmail's result is read for
    /// its Length, so it must not return null.
    /// </summary>
    private Task OnChanged(string? value)
    {
        var clean = ContactInput.CleanEmail(value);
        return ValueChanged.InvokeAsync(clean.Length == 0 ? null : clean);
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudBlazor.MudTextField<string?>>(0);
        __builder.AddComponentParameter(1, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(Value));
        // The field's changes go to OnChanged instead of straight to ValueChanged, and that is
        // what puts the cleaning step between typing and the parent.
        __builder.AddComponentParameter(2, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string?>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string?>(this, new global::System.Func<string, global::System.Threading.Tasks.Task>(this.OnChanged))));
        __builder.AddComponentParameter(3, "Label", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Label));
        __builder.AddComponentParameter(4, "HelperText", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(HelperText));
        __builder.AddComponentParameter(5, "InputType", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.InputType>(InputType.Email));
        __builder.AddComponentParameter(6, "InputMode", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.InputMode>(InputMode.email));
        __builder.AddComponentParameter(7, "MaxLength", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(MaxLength));
        __builder.AddComponentParameter(8, "Required", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Required));
        __builder.AddComponentParameter(9, "RequiredError", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(RequiredError));
        // Immediate makes the field report on each keystroke rather than on blur, so both cleaning
        // and the validation message follow the typing.
        __builder.AddComponentParameter(10, "Immediate", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
        // MudBlazor treats a non-null string returned by this function as the error message and
        // null as valid. What counts as a problem is decided entirely inside
        // ContactInput.EmailProblem.
        __builder.AddComponentParameter(11, "Validation", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>(new global::System.Func<string, string?>(ContactInput.EmailProblem)));
        // The two fixed classes always come first. A null Class leaves only a trailing space,
        // which the class list ignores.
        __builder.AddComponentParameter(12, "Class", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("nx-email nx-lower " + Class));
        __builder.AddComponentParameter(13, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Variant>(Variant));
        __builder.AddComponentParameter(14, "Margin", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Margin>(Margin));
        __builder.AddComponentParameter(15, "AutoFocus", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(AutoFocus));
        __builder.AddComponentParameter(16, "Placeholder", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Placeholder));
        __builder.AddComponentParameter(17, "Style", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Style));
        __builder.CloseComponent();
    }
}
