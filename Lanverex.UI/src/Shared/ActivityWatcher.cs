/*
 * Signs the cashier out after inactivity. A timer asks ClientSession every 15 seconds whether the
 * session is inactive and, if so, signs out through SessionExit with a message. After the first
 * render, a JS module is imported and its watchActivity is given a reference back to this
 * component, so browser activity reaches OnActivity and touches the session. Disposal stops the
 * timer first, then the JS objects, then that reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Lanverex.UI.Shared;

/// <summary>Vigila la actividad de la caja: pasados unos minutos sin teclado ni raton la sesion se cierra sola y vuelve al login.</summary>
public class ActivityWatcher : ComponentBase, IAsyncDisposable
{
    [Inject] SessionExit Exit { get; set; } = default!;
    [Inject] IJSRuntime JS { get; set; } = default!;
    [Inject] ClientSession Session { get; set; } = default!;

    System.Threading.Timer? _timer;
    IJSObjectReference? _module, _watch;
    DotNetObjectReference<ActivityWatcher>? _ref;

    protected override void OnInitialized()
    {
        // The timer callback runs outside the renderer, so InvokeAsync moves Check onto the
        // component's dispatcher; the first check comes 15 seconds in.
        _timer = new System.Threading.Timer(_ => InvokeAsync(Check), null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // JS interop only works after rendering, and the watcher must be registered only once.
        if (!firstRender) return;
        try
        {
            _ref = DotNetObjectReference.Create(this);
            _module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Lanverex.UI/lanverex.js");
            _watch = await _module.InvokeAsync<IJSObjectReference>("watchActivity", _ref, 30000);
        }
        catch (JSDisconnectedException) { }
    }

    [JSInvokable]
    public void OnActivity() => Session.Touch();

    async Task Check()
    {
        if (Session.IsInactive(DateTime.UtcNow))
            await Exit.SignOutAsync("Sesión cerrada por inactividad.");
    }

    public async ValueTask DisposeAsync()
    {
        _timer?.Dispose();
        try
        {
            if (_watch is not null) { await _watch.InvokeVoidAsync("dispose"); await _watch.DisposeAsync(); }
            if (_module is not null) await _module.DisposeAsync();
        }
        catch (JSDisconnectedException) { }
        // The .NET reference is released only after the JS watcher has been asked to dispose.
        _ref?.Dispose();
    }
}
