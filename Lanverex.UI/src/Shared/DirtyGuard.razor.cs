using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using MudBlazor;

namespace Lanverex.UI.Shared;

/// <summary>
/// Pregunta «¿Salir sin guardar?» antes de cerrar una ficha en modal. Deja un
/// elemento oculto como ancla y el módulo de JavaScript avisa con
/// <see cref="AskLeave"/> cuando hay que preguntar. Tras un guardado con el
/// modal aún abierto, el dueño de la ficha llama a <see cref="ResetAsync"/>.
/// </summary>
public class DirtyGuard : ComponentBase, IAsyncDisposable
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

    [Inject] private IDialogService Dialogs { get; set; } = default!;

    [Inject] private IJSRuntime Js { get; set; } = default!;

    /// <summary>
    /// Si se da, tras confirmar la salida es quien llama el que cierra la ficha;
    /// si no, se cancela el modal.
    /// </summary>
    [Parameter] public EventCallback OnLeave { get; set; }

    private ElementReference _anchor;
    private IJSObjectReference? _module;
    private IJSObjectReference? _guard;
    private DotNetObjectReference<DirtyGuard>? _self;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Armed once, on the first render, and only inside a MudDialog. Outside a dialog nothing
        // is imported and ResetAsync does nothing.
        if (!firstRender || MudDialog is null)
        {
            return;
        }

        try
        {
            // The .NET reference goes to guardDialog so the script can call AskLeave back.
            _self = DotNetObjectReference.Create(this);
            _module = await Js.InvokeAsync<IJSObjectReference>(
                "import", "./_content/Lanverex.UI/lanverex.js");
            _guard = await _module.InvokeAsync<IJSObjectReference>(
                "guardDialog", _anchor, _self);
        }
        catch (JSDisconnectedException)
        {
            // El circuito cayó al montar; el modal se cerrará sin centinela.
        }
        catch (InvalidOperationException)
        {
            // Sin interop de JavaScript disponible: el modal queda sin centinela.
        }
    }

    /// <summary>
    /// Rearma el centinela tras un guardado, con el modal aún abierto.
    /// Lo llama el dueño de la ficha.
    /// </summary>
    public async Task ResetAsync()
    {
        // Does nothing until the guard is armed: before the first render, outside a dialog, or
        // when interop failed.
        if (_guard is null)
        {
            return;
        }

        try
        {
            await _guard.InvokeVoidAsync("reset");
        }
        catch (JSDisconnectedException)
        {
        }
    }

    /// <summary>Lo llama el centinela cuando hay que preguntar antes de salir.</summary>
    [JSInvokable]
    public Task AskLeave() => InvokeAsync(AskLeaveAsync);

    /// <summary>
    /// AskLeave arrives from JavaScript, so it goes through InvokeAsync to run on the component's
    /// dispatcher before any dialog is shown.
    /// </summary>
    private async Task AskLeaveAsync()
    {
        var ok = await ConfirmDialogs.ConfirmAsync(Dialogs,
            "¿Salir sin guardar?",
            "Se pierde lo escrito en esta ficha.",
            "Salir sin guardar",
            null,
            "Seguir aquí",
            null,
            ConfirmTone.Danger);
        // Anything but true keeps the form open.
        if (ok != true)
        {
            return;
        }

        if (OnLeave.HasDelegate)
        {
            /* El llamador cierra el modal por su lado. */
            await OnLeave.InvokeAsync();
        }
        else
        {
            // Without OnLeave, the modal closes as cancelled.
            MudDialog?.Cancel();
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_guard is not null)
            {
                // The script's own dispose runs while the reference is still live; the reference
                // is released only after that.
                await _guard.InvokeVoidAsync("dispose");
                await _guard.DisposeAsync();
            }
            if (_module is not null)
            {
                await _module.DisposeAsync();
            }
        }
        catch (JSDisconnectedException)
        {
        }
        // Outside the try so the .NET reference is released even when the circuit is gone.
        _self?.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        // Renders nothing visible; it only exists as the anchor handed to guardDialog.
        builder.AddAttribute(1, "hidden");
        builder.AddElementReferenceCapture(2, element => _anchor = element);
        builder.CloseElement();
    }
}
