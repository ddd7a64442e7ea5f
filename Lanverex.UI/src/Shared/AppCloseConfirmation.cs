namespace Lanverex.UI.Shared;

/// <summary>
/// El aviso al cerrar: la página que está en pantalla registra quién pregunta si hay algo
/// sin guardar, y el aviso pregunta por el último registrado.
/// </summary>
public sealed class AppCloseConfirmation
{
    private Func<Task<bool>>? _handler;
    private Task<bool>? _pending;

    /// <summary>Deja registrado quién preguntará mientras se muestra la página.</summary>
    public IDisposable Register(Func<Task<bool>> handler)
    {
        // The last registration wins. An earlier handler is replaced, not stacked.
        _handler = handler;
        return new Registration(this, handler);
    }

    /// <summary>Pregunta por los cambios con el último registrado; null si no se sabe.</summary>
    public Task<bool>? AskAsync()
    {
        // While a question is still open, the same task is returned, so a second close request
        // does not start a second prompt.
        if (_pending?.IsCompleted == false) return _pending;
        Func<Task<bool>>? handler = _handler;
        if (handler is null) return null;
        _pending = handler();
        return _pending;
    }

    private sealed class Registration(AppCloseConfirmation owner, Func<Task<bool>> handler) : IDisposable
    {
        public void Dispose()
        {
            // The handler is cleared only if it is still the current one. Disposing an older
            // page's registration after a newer page has registered keeps the newer handler.
            if (owner._handler == handler) owner._handler = null;
        }
    }
}
