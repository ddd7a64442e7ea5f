using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Muestra la llave de autorización de una integración recién creada. Es la única vez que se ve.
/// </summary>
public partial class IntegrationKeyDialog : ComponentBase
{
    /// <summary>Llave en claro de la integración.</summary>
    [Parameter]
    public string Key { get; set; } = "";

    /// <summary>Nombre de la integración, para ubicar la llave en el diálogo.</summary>
    [Parameter]
    public string Name { get; set; } = "";

    /// <summary>
    /// Supplied by the enclosing MudDialog; the close button needs it.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = null!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    private async Task CopyAsync()
    {
        try
        {
            // The browser can refuse clipboard access, for instance outside a secure context. The
            // rejected promise arrives here as JSException, and the key stays on screen for manual
            // copying.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", Key);
            Snackbar.Add("Llave copiada.", Severity.Success);
        }
        catch (JSException)
        {
            // Sin clipboard disponible (contexto no seguro) queda seleccionable a mano.
            Snackbar.Add("No se pudo copiar: selecciónela y cópiela a mano.", Severity.Warning);
        }
    }
}
