using Microsoft.JSInterop;

namespace Lanverex.UI.Pos;

/// <summary>Interop JS de la página del POS (lanverex.js): foco y desplazamiento, teclas del POS, sonidos y
/// apertura de ventanas. Carga el módulo bajo demanda; cada llamada atrapa la desconexión del circuito.</summary>
public sealed class PosJs(IJSRuntime js) : IAsyncDisposable
{
    /// <summary>
    /// Stays null until the first call, so a page that never touches JS never imports the module.
    /// </summary>
    private IJSObjectReference? _module;

    /// <summary>
    /// The import runs on first use and the cached reference serves every later call.
    /// </summary>
    private async Task<IJSObjectReference> ModuleAsync()
        => _module ??= await js.InvokeAsync<IJSObjectReference>("import", "./_content/Lanverex.UI/lanverex.js");

    public async Task FocusAsync(string selector)
    {
        // Disconnects and calls that cannot run yet are swallowed, so focus, scroll and sound
        // effects never fail the caller.
        try { await (await ModuleAsync()).InvokeVoidAsync("focus", selector); }
        catch (JSDisconnectedException) { } catch (InvalidOperationException) { }
    }
    public async Task RevealAsync(string selector)
    {
        try { await (await ModuleAsync()).InvokeVoidAsync("reveal", selector); }
        catch (JSDisconnectedException) { } catch (InvalidOperationException) { }
    }

    /// <summary>Como <see cref="RevealAsync"/>, pero con un elemento preferido que se pasa al módulo JS.</summary>
    public async Task RevealLastAsync(string selector, string preferred)
    {
        try { await (await ModuleAsync()).InvokeVoidAsync("revealLast", selector, preferred); }
        catch (JSDisconnectedException) { } catch (InvalidOperationException) { }
    }

    /// <summary>Mantiene el foco en el campo de búsqueda. Devuelve la referencia JS del registro, o null si el
    /// circuito se desconectó.</summary>
    public async Task<IJSObjectReference?> KeepScanFocusAsync(string selector)
    {
        // Only disconnects are caught here, so an InvalidOperationException still reaches the
        // caller, who owns the returned reference.
        try { return await (await ModuleAsync()).InvokeAsync<IJSObjectReference>("keepScanFocus", selector); }
        catch (JSDisconnectedException) { return null; }
    }

    /// <summary>Registra las teclas del POS a reenviar al objeto .NET indicado. Devuelve la referencia JS del
    /// registro, o null si el circuito se desconectó.</summary>
    public async Task<IJSObjectReference?> RegisterKeysAsync<T>(DotNetObjectReference<T> target, IEnumerable<string> keys) where T : class
    {
        // Keys become an array before the call.
        try { return await (await ModuleAsync()).InvokeAsync<IJSObjectReference>("registerPosKeys", target, keys.ToArray()); }
        catch (JSDisconnectedException) { return null; }
    }

    /// <summary>El sonido de confirmación — lanverex.js, <c>chime</c>.</summary>
    public async Task ChimeAsync()
    {
        try { await (await ModuleAsync()).InvokeVoidAsync("chime"); }
        catch (JSDisconnectedException) { } catch (InvalidOperationException) { }
    }

    /// <summary>El bip de error — lanverex.js, <c>errorBeep</c>.</summary>
    public async Task ErrorBeepAsync()
    {
        try { await (await ModuleAsync()).InvokeVoidAsync("errorBeep"); }
        catch (JSDisconnectedException) { } catch (InvalidOperationException) { }
    }

    /// <summary>Abre la dirección en una ventana nueva (p. ej. un PDF).</summary>
    public async Task OpenWindowAsync(string url)
    {
        // Goes through the runtime, not the module, so no import is needed.
        try { await js.InvokeVoidAsync("open", url, "_blank"); }
        catch (JSDisconnectedException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Nothing is released if the module was never imported; a disconnect is ignored.
        try { if (_module is not null) await _module.DisposeAsync(); }
        catch (JSDisconnectedException) { }
    }
}
