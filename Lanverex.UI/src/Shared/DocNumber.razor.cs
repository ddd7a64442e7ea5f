using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// Número correlativo de un documento, en la cabecera de la ficha —
/// «N.º P0000004». En una ficha nueva se muestra el próximo, leído con
/// <see cref="IDocumentSeriesClient.PeekDocumentNumberAsync"/>. Es provisional:
/// el número definitivo lo da el guardado, y dos personas registrando a la vez
/// pueden tomar el mismo.
///
/// <para>Quien ya lo trae lo pasa por <c>Value</c> y no se consulta nada.</para>
/// </summary>
public class DocNumber : ComponentBase
{
    /// <summary>Tipo de documento para la consulta, mientras no llegue <c>Value</c>.</summary>
    [Parameter] public NumberedDocument? Kind { get; set; }

    /// <summary>El número a mostrar. De llegar, manda: no se consulta nada.</summary>
    [Parameter] public string? Value { get; set; }

    [Inject] private IDocumentSeriesClient Series { get; set; } = default!;

    private NumberedDocument? _loaded;
    private string? _next;

    private string? Shown => Value ?? _next;

    protected override async Task OnParametersSetAsync()
    {
        // Skips the query when Value is given, when there is no Kind, or when this Kind was
        // already queried, so parent re-renders do not query again.
        if (Value is not null || Kind is not { } kind || kind == _loaded)
        {
            return;
        }

        // Set before the await, so renders during the call do not start a second query. A failed
        // query is not retried until Kind changes or RefreshAsync runs.
        _loaded = kind;
        try
        {
            _next = (await Series.PeekDocumentNumberAsync(kind)).Number;
        }
        catch (ApiException)
        {
            // After a failure the header shows "—" rather than the number of an earlier kind.
            _next = null;
        }
    }

    /// <summary>
    /// Vuelve a preguntar por el próximo número, aunque <c>Kind</c> no haya
    /// cambiado: se olvida el tipo ya consultado y se consulta otra vez.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Clearing this is what lets the skip check through; with Value set, still nothing is
        // queried.
        _loaded = null;
        await OnParametersSetAsync();
        // Needed because RefreshAsync is called from outside the render cycle.
        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        // The "next" class marks only the provisional number, read while Value is null.
        builder.AddAttribute(1, "class", "nx-doc-number " + (Value is null ? "next" : ""));
        builder.AddAttribute(2, "title", Value is null ? "Número que tomará al registrarlo" : "Número del documento");
        builder.AddMarkupContent(3, "<small>N.º</small>");
        builder.OpenElement(4, "strong");
        var shown = Shown;
        builder.AddContent(5, string.IsNullOrEmpty(shown) ? "—" : shown);
        builder.CloseElement();
        builder.CloseElement();
    }
}
