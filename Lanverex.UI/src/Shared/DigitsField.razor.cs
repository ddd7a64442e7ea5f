/*
 * Wraps a MudTextField so that only digits reach the parent's bound value. Each change from the
 * inner field goes through OnChanged, which keeps the digits, cuts them to MaxLength and sends
 * them out through ValueChanged. The parent then passes the value back in through Value. Problem
 * checks the minimum length.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Lanverex.UI.Shared;

/// <summary>
/// Campo de solo dígitos, para celular y teléfono de la ficha. Lo que no es
/// dígito se filtra al escribir, no al guardar.
/// </summary>
public class DigitsField : ComponentBase
{
    [Parameter] public string? Value { get; set; }

    [Parameter] public EventCallback<string?> ValueChanged { get; set; }

    [Parameter] public string? Label { get; set; }

    [Parameter] public int MaxLength { get; set; } = 20;

    [Parameter] public string? Placeholder { get; set; }

    [Parameter] public bool Required { get; set; }

    [Parameter] public string RequiredError { get; set; } = "Obligatorio";

    [Parameter] public bool AutoFocus { get; set; }

    [Parameter] public bool Disabled { get; set; }

    [Parameter] public bool ReadOnly { get; set; }

    [Parameter] public int MinLength { get; set; }

    [Parameter] public Variant Variant { get; set; } = Variant.Outlined;

    [Parameter] public Margin Margin { get; set; } = Margin.Dense;

    [Parameter] public string? Class { get; set; }

    [Parameter] public string? Style { get; set; }

    private Task OnChanged(string? value)
    {
        /* Solo dígitos: lo que el cliente escriba —un punto, un guion, una letra—
           nunca entra al valor. */
        var digits = ContactInput.Digits(value);
        // Cuts the digits to MaxLength, keeping the first ones. With MaxLength 10 and twelve
        // digits, only the first ten are kept.
        if (digits.Length > MaxLength)
        {
            digits = digits[..MaxLength];
        }
        // An empty result goes out as null, so Required and Problem both see the field as blank.
        return ValueChanged.InvokeAsync(digits.Length == 0 ? null : digits);
    }

    /// <summary>
    /// Avisa cuando el valor escrito no llega a <see cref="MinLength"/> números.
    /// </summary>
    private string? Problem(string? value)
    {
        // A blank value is left to the Required check. With the default MinLength of 0, this never
        // fires. With MinLength 7, "12345" gets the message.
        if (!string.IsNullOrEmpty(value) && value.Length < MinLength)
        {
            return $"Debe tener al menos {MinLength} números.";
        }
        return null;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Value", Value);
        // The callback is bound to this component, so OnChanged filters each edit before the
        // parent sees it.
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string?>(this, OnChanged));
        builder.AddComponentParameter(3, "Label", Label);
        builder.AddComponentParameter(4, "InputMode", InputMode.numeric);
        builder.AddComponentParameter(5, "MaxLength", MaxLength);
        builder.AddComponentParameter(6, "Required", Required);
        builder.AddComponentParameter(7, "RequiredError", RequiredError);
        // Immediate sends ValueChanged on every keystroke rather than on blur, so filtering
        // happens while typing.
        builder.AddComponentParameter(8, "Immediate", true);
        builder.AddComponentParameter(9, "Validation", new Func<string?, string?>(Problem));
        builder.AddComponentParameter(10, "Variant", Variant);
        builder.AddComponentParameter(11, "Margin", Margin);
        builder.AddComponentParameter(12, "AutoFocus", AutoFocus);
        builder.AddComponentParameter(13, "Disabled", Disabled);
        builder.AddComponentParameter(14, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(15, "Placeholder", Placeholder);
        // When Class is null, the joined value is "nx-digits " with a trailing space.
        builder.AddComponentParameter(16, "Class", "nx-digits " + Class);
        builder.AddComponentParameter(17, "Style", Style);
        builder.CloseComponent();
    }
}
