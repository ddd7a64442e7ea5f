using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using Microsoft.Extensions.Logging;

namespace Lanverex.Tunnel;

public sealed partial class TunnelConnector
{
    private const int HopBufferSize = 16 * 1024;

    /// <summary>
    /// Un salto en espera: marca al relevo con el pase vigente, espera a que llegue un salto
    /// y lo entrega a <see cref="ServeAsync"/>; luego vuelve a dejar otro en espera.
    /// </summary>
    private async Task WorkerAsync(CancellationToken ct)
    {
        var serving = new List<Task>();
        var retry = TimeSpan.FromSeconds(1);
        while (!ct.IsCancellationRequested)
        {
            var socket = new ClientWebSocket();
            var handedOff = false;
            try
            {
                var pass = _pass;
                socket.Options.SetRequestHeader("Authorization",
                    new AuthenticationHeaderValue("Bearer", pass.Token).ToString());
                await socket.ConnectAsync(new Uri(pass.RelayUri, TunnelRoutes.Connect), Invoker, ct);
                Interlocked.Exchange(ref _lastConnectedTicks, _time.GetUtcNow().UtcDateTime.Ticks);
                LastError = null;
                retry = TimeSpan.FromSeconds(1);

                var buffer = new byte[HopBufferSize];
                Interlocked.Increment(ref _parked);
                Task<int> firstRead;
                try
                {
                    firstRead = TunnelStream.ReceiveCountAsync(socket, buffer, ct);
                    await firstRead;
                }
                finally
                {
                    Interlocked.Decrement(ref _parked);
                }

                if (firstRead.Result > 0)
                {
                    handedOff = true;
                    serving.RemoveAll(t => t.IsCompleted);
                    serving.Add(ServeAsync(socket, firstRead, buffer, ct));
                    continue;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex) when (ex is WebSocketException or HttpRequestException or IOException
                                           or SocketException)
            {
                LastError = $"No se pudo conectar con el relevo: {ex.Message}";
                _logger.LogWarning("Túnel: {Error}", LastError);
            }
            finally
            {
                if (!handedOff) socket.Dispose();
            }

            // The relay closed the parked hop or could not be reached: wait before dialing again,
            // doubling up to one minute while it keeps failing.
            try
            {
                await Task.Delay(retry, _time, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            retry = Min(retry * 2, TimeSpan.FromMinutes(1));
        }
        await Task.WhenAll(serving);
    }
}
