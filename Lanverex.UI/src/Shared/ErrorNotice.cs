using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Shared;

/// <summary>
/// Comunica una falla de entrada o de servicio en una ventana de diálogo.
/// Cada mensaje nuevo se muestra una sola vez; un mensaje vacío lo olvida,
/// de modo que el mismo texto puede volver a mostrarse más tarde.
/// </summary>
public class ErrorNotice : ComponentBase
{
    [Inject] private IDialogService Dialogs { get; set; } = null!;

    [Parameter] public string Title { get; set; } = "No se pudo completar";
    [Parameter] public string? Message { get; set; }

    private string? _shown;

    protected override void OnParametersSet()
    {
        // Text that is only whitespace counts as empty.
        if (string.IsNullOrWhiteSpace(Message))
        {
            _shown = null;
            return;
        }
        // Parent re-renders pass the same Message again, and this check keeps them from reopening
        // the dialog. A changed Title with the same Message does not reopen it either.
        if (Message == _shown) return;
        _shown = Message;

        // Sin await: la ventana no frena al que llama, y al cerrarla no queda
        // nada que esperar.
        ConfirmDialogs.ConfirmAsync(Dialogs,
            new MessageBoxOptions { Title = Title, Message = Message, YesText = "Entendido" },
            new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true },
            ConfirmTone.Error);
    }
}
