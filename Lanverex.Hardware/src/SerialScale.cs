/*
 * Reads weight from a counter scale according to the current peripheral settings, which are read
 * again on every call. With no scale configured, any open link is closed and the read fails.
 * Simulated mode returns the configured weight with a few grams of jitter. Real connections build
 * the command steps, take a one-at-a-time lock and read through a cached link that is reopened
 * when the port parameters change, and port failures come back as an unsuccessful reading.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Lanverex.Contracts;
using Lanverex.Hardware.Scales;

namespace Lanverex.Hardware;

/// <summary>
/// The weighing scale: a generic counter-scale reader over a serial channel, with the protocol in
/// <see cref="CounterScaleProtocol"/>.
/// </summary>
public sealed class SerialScale : IScale, IDisposable
{
    private readonly IPeripheralSettingsStore _settings;
    private readonly Func<PeripheralSettings, IScaleChannel> _open;
    private CounterScaleLink? _link;
    /// <summary>
    /// The port parameters the cached link was opened with; a different key forces a reopen.
    /// </summary>
    private string? _linkKey;
    // One reader per port: a half-duplex port cannot be asked two questions at once.
    private readonly SemaphoreSlim _lock = new(1, 1);

    public SerialScale(IPeripheralSettingsStore settings) : this(settings, s => new SerialScaleChannel(s)) { }

    /// <summary>Exists so the protocol, the timing and the reconnection can be exercised without hardware.</summary>
    public SerialScale(IPeripheralSettingsStore settings, Func<PeripheralSettings, IScaleChannel> open)
    {
        _settings = settings;
        _open = open;
    }

    public bool IsConfigured => _settings.Current.Scale != ScaleConnection.None;

    public async Task<ScaleReading> ReadAsync(CancellationToken ct = default)
        => (await ReadCoreAsync(probe: false, ct)).Reading;

    public Task<ScaleProbe> ProbeAsync(CancellationToken ct = default) => ReadCoreAsync(probe: true, ct);

    private async Task<ScaleProbe> ReadCoreAsync(bool probe, CancellationToken ct)
    {
        var s = _settings.Current;
        switch (s.Scale)
        {
            case ScaleConnection.None:
                Close();
                return Fail("No hay balanza configurada en esta caja.");

            case ScaleConnection.Simulated:
                // Just enough jitter that the "weight still settling" guard has something to reject.
                await Task.Delay(probe ? 120 : 40, ct);
                // The jitter is a random -5 to +5 grams, because the upper bound of GetInt32 is
                // exclusive. For example, 1.250 kg reads between 1.245 and 1.255 and is clamped at
                // zero.
                var kg = Math.Round(Math.Max(0m, s.SimulatedWeightKg + RandomNumberGenerator.GetInt32(-5, 6) / 1000m), 3);
                // The raw frame looks like a scale line, e.g. ST,GS,+001.250kg, so the probe's
                // visible and hex views have something to show.
                var raw = Encoding.ASCII.GetBytes("ST,GS,+" + kg.ToString("000.000", CultureInfo.InvariantCulture) + "kg\r\n");
                return new ScaleProbe(new ScaleReading(true, kg, true, "Peso simulado."), "W", CounterScaleProtocol.Visible(raw), CounterScaleProtocol.Hex(raw), 40);

            default:
                if (string.IsNullOrWhiteSpace(s.ScalePort))
                    return Fail("Indique el puerto de la balanza.");
                var steps = CounterScaleProtocol.BuildCommand(s.ScaleCommandKind, s.ScaleCommand, s.ScaleLineEnding, out var why);
                if (steps is null) return Fail(why ?? "El comando de la balanza no es válido.");
                // The lock is taken only after validation, so configuration errors return without
                // waiting. It is released in finally on return, failure or cancellation.
                await _lock.WaitAsync(ct);
                try
                {
                    // The loop runs at most twice: a first I/O, state or timeout failure closes
                    // the link and retries once on a fresh channel. ArgumentException fails at
                    // once.
                    for (var attempt = 0; ; attempt++)
                    {
                        try
                        {
                            return await Link(s).ReadAsync(steps, s.ScaleDecimals, s.ScaleTimeoutMs, probe, ct);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            Close();
                            // A port held by another program is reported without a retry.
                            return Fail("El puerto " + s.ScalePort + " está ocupado por otro programa (por ejemplo un lector serial). Ciérrelo y vuelva a intentar.");
                        }
                        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException or ArgumentException)
                        {
                            Close();
                            if (attempt == 0 && ex is not ArgumentException) continue;
                            return Fail("No se pudo abrir la balanza en " + s.ScalePort + ": " + ex.Message);
                        }
                    }
                }
                finally { _lock.Release(); }
        }
    }

    private CounterScaleLink Link(PeripheralSettings s)
    {
        var key = string.Join('|', s.ScalePort, s.ScaleBaudRate, s.ScaleParity, s.ScaleDataBits, s.ScaleStopBits, s.ScaleDtrRts);
        // Changing only the baud rate, say from 9600 to 19200, changes the key, so the old link is
        // disposed and a new channel is opened through the factory.
        if (_link is not null && _linkKey == key) return _link;
        Close();
        _link = new CounterScaleLink(_open(s));
        _linkKey = key;
        return _link;
    }

    /// <summary>
    /// Clearing the key as well means the next Link call always opens a fresh channel.
    /// </summary>
    private void Close() { _link?.Dispose(); _link = null; _linkKey = null; }

    private static ScaleProbe Fail(string message)
        => new(new ScaleReading(false, 0m, false, message), "", "", "", 0);

    public void Dispose() => Close();
}
