using System.Diagnostics;
using Lanverex.Contracts;

namespace Lanverex.Hardware.Scales;

/// <summary>
/// Una conexión abierta con la balanza de mostrador: junta lo que llega por el canal, manda los
/// envíos de <see cref="CounterScaleProtocol.BuildCommand"/> y lee el peso de la respuesta.
/// </summary>
public sealed class CounterScaleLink : IDisposable
{
    /// <summary>Silencio tras una respuesta sin peso (un ACK) para pasar al envío siguiente.</summary>
    private const int QuietMs = 100;

    private readonly IScaleChannel _channel;
    private readonly List<byte> _buffer = [];
    private readonly Lock _gate = new();
    private readonly SemaphoreSlim _arrived = new(0);

    public CounterScaleLink(IScaleChannel channel)
    {
        _channel = channel;
        _channel.Received += OnReceived;
    }

    private void OnReceived(byte[] data)
    {
        lock (_gate) _buffer.AddRange(data);
        _arrived.Release();
    }

    /// <summary>
    /// Manda los envíos en orden hasta que llega un peso; cada uno espera hasta
    /// <paramref name="timeoutMs"/>. Los errores del puerto salen como excepción. La prueba
    /// devuelve además lo recibido, en texto y en hexadecimal.
    /// </summary>
    public async Task<ScaleProbe> ReadAsync(IReadOnlyList<byte[]> steps, int decimals, int timeoutMs, bool probe, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        var received = new List<byte>();
        var sent = new List<string>();
        (decimal Kg, bool Stable)? weight = null;

        if (steps.Count == 0)
            weight = await WaitAsync(received, decimals, timeoutMs, listenOnly: true, ct);
        foreach (var step in steps)
        {
            Take();
            _channel.Write(step);
            sent.Add(CounterScaleProtocol.Visible(step));
            weight = await WaitAsync(received, decimals, timeoutMs, listenOnly: false, ct);
            if (weight is not null) break;
        }

        var bytes = received.ToArray();
        var reading = weight is { } w
            ? new ScaleReading(true, Math.Round(w.Kg, 3), w.Stable, w.Stable ? "Peso leído." : "Peso en movimiento.")
            : new ScaleReading(false, 0m, false, bytes.Length == 0
                ? $"La balanza no respondió en {timeoutMs} ms. Revise el cable, la velocidad y el comando."
                : "La balanza respondió, pero no se entiende el peso. Revise el perfil y los decimales.");
        return new ScaleProbe(reading, string.Join(" / ", sent),
            probe ? CounterScaleProtocol.Visible(bytes) : "", probe ? CounterScaleProtocol.Hex(bytes) : "",
            (int)clock.ElapsedMilliseconds);
    }

    /// <summary>
    /// Espera un peso hasta el plazo. Tras un envío, una respuesta sin peso seguida de silencio
    /// corta la espera; sin envíos se escucha todo el plazo y la primera trama no cuenta.
    /// </summary>
    private async Task<(decimal, bool)?> WaitAsync(List<byte> received, int decimals, int timeoutMs, bool listenOnly, CancellationToken ct)
    {
        if (listenOnly) Take();
        var start = received.Count;
        var deadline = Stopwatch.StartNew();
        while (true)
        {
            var left = timeoutMs - (int)deadline.ElapsedMilliseconds;
            if (left <= 0) return null;
            var got = await _arrived.WaitAsync(received.Count > start && !listenOnly ? Math.Min(left, QuietMs) : left, ct);
            received.AddRange(Take());
            if (CounterScaleProtocol.ParseWeight(received.ToArray().AsSpan(start), decimals, skipFirst: listenOnly) is { } w)
                return w;
            if (!got && received.Count > start && !listenOnly) return null;
        }
    }

    private byte[] Take()
    {
        lock (_gate)
        {
            var data = _buffer.ToArray();
            _buffer.Clear();
            return data;
        }
    }

    public void Dispose()
    {
        _channel.Received -= OnReceived;
        _channel.Dispose();
    }
}
