using System.Diagnostics;
using System.Text.Json;
using System.Threading.Channels;
using Lanverex.Contracts;

namespace Lanverex.Hardware.Fingerprint;

/// <summary>
/// Lector de huella a través del micro host (un proceso aparte que carga el driver del lector):
/// una línea JSON por mensaje en cada sentido, ver <see cref="FingerHostMessage"/>. El host se
/// arranca la primera vez que se necesita y otra vez si se cierra.
/// </summary>
public sealed class FingerprintReader : IFingerprintReader, IDisposable
{
    private readonly string _hostExe;
    /// <summary>Una operación a la vez: el host atiende un pedido por turno.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _host;
    private Channel<FingerHostMessage>? _messages;

    public FingerprintReader(string hostExe) => _hostExe = hostExe;

    public bool IsSupported => File.Exists(_hostExe);

    public async Task<FingerReaderState> GetStateAsync(CancellationToken ct = default)
    {
        if (!IsSupported) return FingerReaderState.Unsupported;
        await _gate.WaitAsync(ct);
        try
        {
            var messages = await SendAsync(FingerHostMessage.Status, ct);
            while (true)
            {
                var m = await messages.ReadAsync(ct);
                if (m.Kind == FingerHostMessage.Ready) return FingerReaderState.Ready;
                if (m.Kind is FingerHostMessage.Disconnected or FingerHostMessage.Error) return FingerReaderState.Disconnected;
            }
        }
        catch (ChannelClosedException) { return FingerReaderState.Disconnected; }
        finally { _gate.Release(); }
    }

    public async Task<FingerImageDto> CaptureAsync(Action<FingerCaptureStep> onStep, CancellationToken ct)
    {
        if (!IsSupported) throw new InvalidOperationException("Este equipo no tiene el componente del lector de huella.");
        await _gate.WaitAsync(ct);
        try
        {
            var messages = await SendAsync(FingerHostMessage.Capture, ct);
            while (true)
            {
                FingerHostMessage m;
                try { m = await messages.ReadAsync(ct); }
                catch (ChannelClosedException) { throw new InvalidOperationException("El componente del lector de huella se cerró."); }
                catch (OperationCanceledException)
                {
                    // The host stops its capture; its late answer is dropped before the next request.
                    await WriteAsync(FingerHostMessage.Cancel);
                    throw;
                }
                switch (m.Kind)
                {
                    case FingerHostMessage.PlaceFinger: onStep(FingerCaptureStep.PlaceFinger); break;
                    case FingerHostMessage.LiftFinger: onStep(FingerCaptureStep.LiftFinger); break;
                    case FingerHostMessage.Disconnected: onStep(FingerCaptureStep.WaitingReader); break;
                    case FingerHostMessage.Cancelled: throw new OperationCanceledException(ct);
                    case FingerHostMessage.Error: throw new InvalidOperationException(m.Message ?? "El lector de huella falló.");
                    case FingerHostMessage.Image:
                        return new FingerImageDto(m.Width, m.Height, m.Pixels ?? "", m.Dpi > 0 ? m.Dpi : 500);
                }
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>Deja el host en marcha, descarta mensajes viejos y le manda el pedido.</summary>
    private async Task<ChannelReader<FingerHostMessage>> SendAsync(string kind, CancellationToken ct)
    {
        if (_host is null || _host.HasExited) Start();
        while (_messages!.Reader.TryRead(out _)) { }
        await WriteAsync(kind);
        return _messages.Reader;
    }

    private async Task WriteAsync(string kind)
    {
        try
        {
            var line = JsonSerializer.Serialize(new FingerHostMessage { Kind = kind }, FingerHostJson.Default.FingerHostMessage);
            await _host!.StandardInput.WriteLineAsync(line);
            await _host.StandardInput.FlushAsync();
        }
        catch (IOException) { /* el host se cerró: el lector de mensajes lo avisa */ }
    }

    private void Start()
    {
        _host?.Dispose();
        var info = new ProcessStartInfo(_hostExe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(_hostExe),
        };
        var host = Process.Start(info) ?? throw new InvalidOperationException("No se pudo iniciar el componente del lector de huella.");
        var messages = Channel.CreateUnbounded<FingerHostMessage>();
        _ = Task.Run(async () =>
        {
            // Lines that don't parse are skipped; the channel closes when the host exits.
            while (await host.StandardOutput.ReadLineAsync() is { } line)
            {
                try
                {
                    if (JsonSerializer.Deserialize(line, FingerHostJson.Default.FingerHostMessage) is { } m)
                        messages.Writer.TryWrite(m);
                }
                catch (JsonException) { }
            }
            messages.Writer.TryComplete();
        });
        // stderr must be drained or the host blocks once its buffer fills.
        _ = Task.Run(async () => { while (await host.StandardError.ReadLineAsync() is not null) { } });
        (_host, _messages) = (host, messages);
    }

    public void Dispose()
    {
        try { if (_host is { HasExited: false }) _host.Kill(); } catch (InvalidOperationException) { }
        _host?.Dispose();
    }
}

/// <summary>Equipo sin lector de huella: no lo ofrece y no captura.</summary>
public sealed class NoFingerprintReader : IFingerprintReader
{
    public bool IsSupported => false;

    public Task<FingerReaderState> GetStateAsync(CancellationToken ct = default)
        => Task.FromResult(FingerReaderState.Unsupported);

    public Task<FingerImageDto> CaptureAsync(Action<FingerCaptureStep> onStep, CancellationToken ct)
        => Task.FromException<FingerImageDto>(new InvalidOperationException("Este equipo no tiene lector de huella."));
}
