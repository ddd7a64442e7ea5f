using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Lanverex.Application.Abstractions;
using Lanverex.Client;

namespace Lanverex.Server.Hosting;

/// <summary>
/// Answers the LAN discovery of the tills (<see cref="LanServerDiscovery"/>): on UDP
/// <see cref="LanServerDiscovery.Port"/>, a "LANVEREX?" query gets back, to its sender, the
/// business name, the server id and the URLs this server is reached at. Anything else is ignored.
/// </summary>
public sealed class LanDiscoveryResponder(IServerAddresses addresses, ServerIdentity identity,
    ILogger<LanDiscoveryResponder> logger) : BackgroundService
{
    private static readonly byte[] Query = Encoding.UTF8.GetBytes("LANVEREX?");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        UdpClient udp;
        try
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, LanServerDiscovery.Port));
        }
        catch (SocketException ex)
        {
            // Another server on this machine already answers: this one stays silent.
            logger.LogWarning("El descubrimiento en la red local no está disponible: {Error}", ex.Message);
            return;
        }

        using (udp)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var probe = await udp.ReceiveAsync(stoppingToken);
                    if (!probe.Buffer.AsSpan().SequenceEqual(Query))
                    {
                        continue;
                    }

                    var (name, id) = await identity.GetAsync(stoppingToken);
                    var reply = JsonSerializer.SerializeToUtf8Bytes(new { name, id, urls = addresses.LanUrls() });
                    await udp.SendAsync(reply, probe.RemoteEndPoint, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (SocketException ex)
                {
                    logger.LogDebug("Descubrimiento: {Error}", ex.Message);
                }
            }
        }
    }
}
