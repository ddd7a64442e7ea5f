using System.Text.Json;
using Microsoft.Extensions.Logging;
using Lanverex.Application.Abstractions;

namespace Lanverex.Server.Tunnel;

/// <summary>
/// El estado del acceso desde Internet, editable en caliente. Se guarda en un archivo JSON del
/// directorio de datos; en la nube queda siempre apagado.
/// </summary>
public sealed class RemoteAccessStore(string dataDirectory, bool cloud, Microsoft.Extensions.Logging.ILogger<RemoteAccessStore> logger) : IRemoteAccessSettings
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private string FilePath => Path.Combine(dataDirectory, "acceso-remoto.json");

    /// <summary>
    /// In the cloud every flag reads false, whatever the file says.
    /// </summary>
    public bool Enabled => !cloud && Current.Enabled;
    public bool AllowPos => !cloud && Current.AllowPos;
    public bool Applies => !cloud;

    /// <summary>Protege el estado y la señal de cambio.</summary>
    private readonly Lock _gate = new();
    private Saved? _saved;

    // Se carga del archivo la primera vez.
    private Saved Current
    {
        // Loading happens under the lock, so the file is read at most once. A failed read also
        // stays cached as "off" until the next Save.
        get { lock (_gate) return _saved ??= Load(); }
    }

    /// <summary>Guarda el estado y avisa a quien espera un cambio.</summary>
    public void Save(bool enabled, bool allowPos)
    {
        lock (_gate)
        {
            _saved = new Saved(enabled, allowPos);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_saved, Json));
            // Completing the source and then replacing it wakes every current waiter exactly once,
            // while later waiters get the new source. Asynchronous continuations keep waiters from
            // running inside the lock.
            _changed.TrySetResult();
            _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>Hasta el cambio o hasta <paramref name="max"/>, lo que llegue antes.</summary>
    public async Task WaitForChangeAsync(TimeSpan max, CancellationToken ct)
    {
        Task changed;
        lock (_gate) changed = _changed.Task;
        // A timeout returns normally, just like a change, while cancellation still throws. Callers
        // have to re-read the settings to tell which one happened.
        try { await changed.WaitAsync(max, ct); } catch (TimeoutException) { }
    }

    /// <summary>
    /// Se completa en cada <c>Save</c> y se cambia por uno nuevo.
    /// </summary>
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private Saved Load()
    {
        try
        {
            // A missing file, or one holding the JSON literal null, means off.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath), Json) ?? new Saved(false, false)
                : new Saved(false, false);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, JSON and access errors fall back to off; any other exception propagates.
            logger.LogWarning("No se pudo leer {File}: el acceso desde Internet queda apagado. {Error}", FilePath, ex.Message);
            return new Saved(false, false);
        }
    }

    private sealed record Saved(bool Enabled, bool AllowPos);
}

public sealed record TunnelStatus(
    string Code,
    string Message,
    string? Address = null,
    DateTime? ConnectedSinceUtc = null);
