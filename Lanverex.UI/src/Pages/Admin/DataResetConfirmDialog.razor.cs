using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Doble confirmación del vaciado: escribir la palabra exacta + PIN del Admin.
/// El vaciado lo ejecuta el servidor después de un respaldo automático.
/// </summary>
public partial class DataResetConfirmDialog : ComponentBase
{
    [Inject] private IDataResetClient Reset { get; set; } = default!;

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>Grupos marcados para borrar.</summary>
    [Parameter] public List<DataResetGroup> Groups { get; set; } = new();

    /// <summary>Nombres de los grupos marcados, para lista en el diálogo.</summary>
    [Parameter] public List<string> Titles { get; set; } = new();

    /// <summary>Palabra exacta que debe escribir el Admin.</summary>
    [Parameter] public string ConfirmWord { get; set; } = "VACIAR";

    private string? _word;
    private string? _pin;
    private string? _error;
    private bool _busy;

    /// <summary>
    /// Case-insensitive match on the trimmed word; a null word or blank PIN keeps the wipe button
    /// disabled.
    /// </summary>
    private bool Ready =>
        string.Equals(_word?.Trim(), ConfirmWord, StringComparison.OrdinalIgnoreCase)
        && !string.IsNullOrWhiteSpace(_pin);

    private async Task ResetAsync()
    {
        // Disables both buttons, blocking cancel and double submission during backup and wipe.
        _busy = true;
        _error = null;
        try
        {
            // Sends the word as typed, untrimmed; null fields become empty strings.
            var request = new DataResetRequest(Groups, _word ?? "", _pin ?? "");
            var result = await Reset.ResetDataAsync(request);
            MudDialog.Close(DialogResult.Ok(result));
        }
        catch (ApiException ex)
        {
            // Only ApiException keeps the dialog open with its message.
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }
}
