using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pos;

/// <summary>Anuncio MODAL de un error operativo en las pantallas del POS en vueltas visuales: el mensaje va al
/// cuadro rojo del diálogo de siempre. El host declara el diálogo invisible enlazándolo a su mensaje y lo
/// recibe limpio con <see cref="MessageChanged"/>.</summary>
public class PosErrorNotice : ComponentBase
{
    [Inject]
    private IDialogService Dialogs { get; set; } = default!;

    /// <summary>El mensaje a anunciar — vacío no muestra nada.</summary>
    [Parameter]
    public string? Message { get; set; }

    /// <summary>Se dispara con null al cerrar el aviso — el host limpia su mensaje.</summary>
    [Parameter]
    public EventCallback<string?> MessageChanged { get; set; }

    [Parameter]
    public string Title { get; set; } = "No se pudo completar";

    /// <summary>
    /// Identical text is not shown twice in a row until Message goes blank.
    /// </summary>
    private string? _shown;

    protected override void OnParametersSet()
    {
        if (string.IsNullOrWhiteSpace(Message))
        {
            // A blank message resets the memory, so the same text can be announced again later.
            _shown = null;
            return;
        }
        if (Message == _shown)
        {
            return;
        }
        _shown = Message;
        // This is not awaited: OnParametersSet is synchronous and the dialog is awaited inside
        // ShowAsync.
        _ = ShowAsync(Message);
    }

    private async Task ShowAsync(string message)
    {
        await ConfirmDialogs.ConfirmAsync(Dialogs,
            new MessageBoxOptions { Title = Title, Message = message, YesText = "Entendido" },
            new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true }, ConfirmTone.Error);
        // Message holds the current parameter after the dialog closes. If the host already changed
        // it, or has no callback, nothing is cleared and _shown prevents a repeat.
        if (Message == message && MessageChanged.HasDelegate)
        {
            await MessageChanged.InvokeAsync(null); // Queda leído y asentado — no reaparece al re-renderizar.
        }
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
    }
}
