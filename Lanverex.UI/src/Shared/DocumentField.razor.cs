using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// Campo de documento de identidad: el teclado, el largo, el filtro y la
/// validación dependen del tipo de documento, y el valor se limpia al escribir.
/// </summary>
public class DocumentField : ComponentBase
{
    [Parameter] public string? Value { get; set; }

    [Parameter] public EventCallback<string?> ValueChanged { get; set; }

    [Parameter] public CustomerDocType DocType { get; set; } = CustomerDocType.CedulaCiudadania;

    [Parameter] public string Label { get; set; } = "Número";

    [Parameter] public string? Placeholder { get; set; }

    [Parameter] public bool Required { get; set; }

    [Parameter] public string RequiredError { get; set; } = "Obligatorio";

    [Parameter] public bool AutoFocus { get; set; }

    [Parameter] public bool Disabled { get; set; }

    [Parameter] public Variant Variant { get; set; } = Variant.Outlined;

    [Parameter] public Margin Margin { get; set; } = Margin.Dense;

    [Parameter] public string? Class { get; set; }

    [Parameter] public Adornment Adornment { get; set; } = Adornment.None;

    [Parameter] public string? AdornmentIcon { get; set; }

    [Parameter] public Color AdornmentColor { get; set; } = Color.Default;
    [Parameter] public string? AdornmentAriaLabel { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnAdornmentClick { get; set; }

    private Task OnChanged(string? value)
    {
        /* El valor se limpia al escribir, según el tipo de documento. */
        var clean = ContactInput.CleanDocument(DocType, value);
        // As in DigitsField, an empty result goes out as null rather than "".
        return ValueChanged.InvokeAsync(clean.Length == 0 ? null : clean);
    }

    /// <summary>
    /// Clase de filtro del campo según el tipo de documento.
    /// </summary>
    private string FilterClass => ContactInput.DocumentFilter(DocType);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var numeric = ContactInput.IsNumericDocument(DocType);
        // With CountryDocuments every type allows 20. Otherwise a foreign tax id (NitOtroPais) allows 17, other numeric
        // types 15, and the rest 20. This limits raw typed characters, before CleanDocument runs.
        var maxLength = ContactInput.CountryDocuments ? 20
            : DocType == CustomerDocType.NitOtroPais ? 17
            : numeric ? 15 : 20;

        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Value", Value);
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string?>(this, OnChanged));
        builder.AddComponentParameter(3, "Label", Label);
        // Numeric types ask for the numeric keyboard; the filtering still comes from
        // CleanDocument.
        builder.AddComponentParameter(4, "InputMode", numeric ? InputMode.numeric : InputMode.text);
        builder.AddComponentParameter(5, "MaxLength", maxLength);
        builder.AddComponentParameter(6, "Required", Required);
        builder.AddComponentParameter(7, "RequiredError", RequiredError);
        builder.AddComponentParameter(8, "Immediate", true);
        // DocType is read when validation runs, so after the type changes the next validation
        // applies the new type's rules.
        builder.AddComponentParameter(9, "Validation", new Func<string?, string?>(v => ContactInput.DocumentProblem(DocType, v)));
        builder.AddComponentParameter(10, "Variant", Variant);
        builder.AddComponentParameter(11, "Margin", Margin);
        builder.AddComponentParameter(12, "AutoFocus", AutoFocus);
        builder.AddComponentParameter(13, "Disabled", Disabled);
        // A Placeholder from the caller replaces the per-type suggestion.
        builder.AddComponentParameter(14, "Placeholder", Placeholder ?? ContactInput.CountryPlaceholder(DocType));
        // The filter class goes first and the caller's classes are appended; when Class is null
        // this leaves only a trailing space.
        builder.AddComponentParameter(15, "Class", FilterClass + " " + Class);
        builder.AddComponentParameter(16, "Adornment", Adornment);
        builder.AddComponentParameter(17, "AdornmentIcon", AdornmentIcon);
        builder.AddComponentParameter(18, "AdornmentColor", AdornmentColor);
        builder.AddComponentParameter(19, "AdornmentAriaLabel", AdornmentAriaLabel);
        builder.AddComponentParameter(20, "OnAdornmentClick", OnAdornmentClick);
        builder.CloseComponent();
    }
}
