using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using Microsoft.Extensions.Logging;
using TimeAlias = System.TimeProvider;

namespace Lanverex.Tunnel;

/// <summary>
/// El lado que abre hacia afuera: el Vigía marca siempre al relevo, saluda con su pase
/// y se queda escuchando; cuando entra un salto del otro lado, lo recibe por WebSocket
/// y lo empalma con el servidor local por un socket. Nunca acepta conexiones del
/// exterior: solo hay salida.
/// </summary>
public sealed partial class TunnelConnector
{
    private static readonly HttpMessageInvoker Invoker = new(new SocketsHttpHandler
    {
        SslOptions = { EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 },
        ConnectTimeout = TimeSpan.FromSeconds(15),
    });

    private string _targetHost;

    private int _targetPort;

    private ILogger _logger;

    /// <summary>Tiempo: inyectable para probar la renovación sin esperar 24 horas de reloj.</summary>
    private readonly TimeAlias _time;

    private ConnectorPass _pass;

    private int _parked;

    private int _active;

    private long _lastConnectedTicks;

    public TunnelConnector(string targetHost, int targetPort, ILogger logger,
        TimeAlias? time = null)
    {
        _targetHost = targetHost;
        _targetPort = targetPort;
        _logger = logger;
        _time = time ?? TimeAlias.System;
        ParkedTarget = 4;
        RenewBefore = TimeSpan.FromMinutes(10);
    }

    /// <summary>Saltos que el Vigía quiere tener siempre en espera en el relevo.</summary>
    public int ParkedTarget { get; init; }

    /// <summary>Cuánto antes de vencer el pase el Vigía lo renueva con el panel.</summary>
    public TimeSpan RenewBefore { get; init; }

    public int Parked => Volatile.Read(ref _parked);

    public int Active => Volatile.Read(ref _active);

    public string? LastError { get; private set; }

    public DateTime? LastConnectedUtc
    {
        get
        {
            var ticks = Interlocked.Read(ref _lastConnectedTicks);
            // Zero ticks means no connection has been recorded yet.
            return ticks <= 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
        }
    }

    /// <summary>Mantiene el túnel hasta que el token se cancele; renueva el pase antes de vencer.</summary>
    public async Task RunAsync(ConnectorPass first, Func<CancellationToken, Task<ConnectorPass?>> renew,
        CancellationToken ct)
    {
        _pass = first;
        using var session = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // At least one worker runs even when ParkedTarget is zero or negative. Every worker uses
        // the linked session token, so cancelling the session stops them all.
        var workers = Enumerable.Range(0, Math.Max(1, ParkedTarget))
            .Select(_ => WorkerAsync(session.Token)).ToList();
        try
        {
            while (!session.IsCancellationRequested)
            {
                var pass = _pass;
                var renewAt = pass.ExpiresUtc - RenewBefore;
                // Worked example: a pass expiring at 12:00 with RenewBefore of 10 minutes renews
                // at 11:50. At 11:00 the wait is 50 minutes, so it is capped at 5 and the loop
                // checks again.
                var wait = renewAt - _time.GetUtcNow().UtcDateTime;
                if (wait > TimeSpan.Zero)
                    await Task.Delay(Min(wait, TimeSpan.FromMinutes(5)), _time, session.Token);
                // The capped delay can end before renewAt, so renewal waits until that moment has
                // actually passed.
                if (_time.GetUtcNow().UtcDateTime < renewAt) continue;

                try
                {
                    var next = await renew(session.Token);
                    // A null pass means access is withdrawn. Returning reaches the finally block,
                    // which closes every worker.
                    if (next is null)
                    {
                        _logger.LogInformation(
                            "El panel ya no entrega pases del túnel: se cierra el acceso desde Internet.");
                        return;
                    }
                    _pass = next;
                }
                catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException)
                                           && !session.IsCancellationRequested)
                {
                    // After a network failure or timeout the current pass stays in use while it is
                    // still valid, and renewal is retried every minute. Once it has expired, the
                    // tunnel stops and LastError says why.
                    if (pass.ExpiresUtc <= _time.GetUtcNow().UtcDateTime)
                    {
                        LastError = "El pase del túnel venció y no se pudo renovar con el panel.";
                        return;
                    }
                    await Task.Delay(TimeSpan.FromMinutes(1), _time, session.Token);
                }
            }
        }
        catch (OperationCanceledException) when (session.IsCancellationRequested)
        {
            // Cancelación nuestra al renovar o al terminar.
        }
        finally
        {
            // Cancel before waiting; otherwise workers waiting at the relay would keep WhenAll
            // from finishing.
            await session.CancelAsync();
            await Task.WhenAll(workers);
        }
    }

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

    private async Task ServeAsync(ClientWebSocket socket, Task<int> firstRead,
        byte[] buffer, CancellationToken ct)
    {
        Interlocked.Increment(ref _active);
        // The tunnel stream takes over the first read and its buffer from here on.
        var tunnel = new TunnelStream(socket, firstRead, buffer);
        try
        {
            using var tcp = new TcpClient { NoDelay = true };
            await tcp.ConnectAsync(_targetHost, _targetPort, ct);
            await using var local = tcp.GetStream();
            var up = tunnel.CopyToAsync(local, ct);
            var down = local.CopyToAsync(tunnel, ct);
            // The session ends when either direction finishes. The local stream is then disposed
            // and the WebSocket aborted in finally.
            await Task.WhenAny(up, down);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException
                                       or ObjectDisposedException)
        {
            _logger.LogDebug("Túnel: conexión terminada: {Error}", ex.Message);
        }
        finally
        {
            await tunnel.DisposeAsync();
            // Active is decremented in finally, so it drops back even when the local connect
            // fails.
            Interlocked.Decrement(ref _active);
        }
    }
}
