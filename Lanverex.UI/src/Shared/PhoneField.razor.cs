/*
 * Normalizes phone input before handing it to the parent through ValueChanged, and Problem checks
 * it for length. OnChanged passes the text through ContactInput.Digits, cuts it to MaxLength and
 * reports an empty result as null. Problem returns a message only for non-empty values shorter
 * than MinLength.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

public partial class PhoneField : ComponentBase
{
    [Parameter] public string Value { get; set; }
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public string Label { get; set; } = "Teléfono";
    [Parameter] public string HelperText { get; set; }
    [Parameter] public string Placeholder { get; set; }
    [Parameter] public bool Required { get; set; }
    [Parameter] public string RequiredError { get; set; } = "Obligatorio";
    [Parameter] public int MaxLength { get; set; } = 10;
    [Parameter] public int MinLength { get; set; } = 7;
    [Parameter] public bool AutoFocus { get; set; }
    [Parameter] public Variant Variant { get; set; }
    [Parameter] public Margin Margin { get; set; }
    [Parameter] public string Class { get; set; }
    [Parameter] public string Style { get; set; }

    private Task OnChanged(string value)
    {
        var digits = ContactInput.Digits(value);
        // With the default MaxLength of 10, a 12-character result keeps only its first 10
        // characters.
        if (digits.Length > MaxLength) digits = digits[..MaxLength];
        // An empty result is sent as null rather than "", so clearing the field clears the bound
        // value.
        return ValueChanged.InvokeAsync(digits.Length == 0 ? null : digits);
    }

    private string Problem(string value)
    {
        // Null or empty passes, and only short non-empty values fail, e.g. 5 characters against
        // MinLength 7.
        if (!string.IsNullOrEmpty(value) && value.Length < MinLength)
            return $"Debe tener al menos {MinLength} números.";
        return null;
    }
}
