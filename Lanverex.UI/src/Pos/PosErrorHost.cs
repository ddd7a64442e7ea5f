using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pos;

/// <summary>Anunciador mudo de errores operativos del POS en vueltas visuales: escucha <see
/// cref="PosState.ErrorChanged"/>, toca un pitido cuando la causa es la lectora (código no encontrado) y avisa
/// con el mismo diálogo que el resto de la app — el host solo declara uno en su marcado.</summary>
public class PosErrorHost : ComponentBase, IDisposable
{
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private PosJs Js { get; set; } = default!;
    [Inject] private PosState State { get; set; } = default!;

    /// <summary>Tras cerrar el aviso — el host cierra su modal de búsqueda si aplica.</summary>
    [Parameter] public EventCallback OnClosed { get; set; }

    /// <summary>
    /// This is the message currently in the dialog. It stops repeated ErrorChanged events with the
    /// same text from stacking dialogs.
    /// </summary>
    private string? _showing;

    protected override void OnInitialized()
    {
        State.ErrorChanged += OnErrorChanged;
        // This catches an error that was set before the component was created.
        OnErrorChanged(); // El error pudo llegar antes de que el host existiera.
    }

    private void OnErrorChanged()
    {
        var message = State.Error;
        if (string.IsNullOrWhiteSpace(message) || message == _showing)
        {
            return;
        }
        _showing = message;
        // The flag is captured now because State can change before the dialog opens.
        var beep = State.ErrorIsUnknownCode;
        // ErrorChanged may fire outside the renderer's context, so InvokeAsync moves the work onto
        // it. The task is not awaited, so OnErrorChanged returns at once.
        _ = InvokeAsync(() => ShowAsync(message, beep));
    }

    private async Task ShowAsync(string message, bool beep)
    {
        if (beep)
        {
            // The beep plays before the dialog, so it sounds at scan time rather than after it is
            // dismissed.
            await Js.ErrorBeepAsync();
        }
        await ConfirmDialogs.ConfirmAsync(Dialogs,
            new MessageBoxOptions { Title = beep ? "Código no encontrado" : "No se pudo completar",
                Message = message, YesText = "Entendido" },
            new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true }, ConfirmTone.Error);
        // Queda leído: se limpia del estado si nadie lo reemplazó mientras tanto.
        if (_showing == message)
        {
            _showing = null;
        }
        // State is cleared only if no newer error replaced this one while the dialog was open.
        if (State.Error == message)
        {
            State.Error = null;
        }
        await OnClosed.InvokeAsync();
    }

    /// <summary>
    /// Without this, State would keep calling a disposed component.
    /// </summary>
    public void Dispose() => State.ErrorChanged -= OnErrorChanged;

    /// <summary>
    /// The component draws nothing itself; the dialog comes from IDialogService.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
    }
}
