/*
 * Checks that TunnelConnector joins a WebSocket hop opened at a relay to a local TCP endpoint. A
 * loopback TCP listener echoes five bytes, and an HttpListener plays the relay. The connector runs
 * against the relay, which accepts its hop, checks the path and bearer header, sends five bytes
 * and expects the echo back. Cancelling the token ends the run.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using Lanverex.Tunnel;
using Microsoft.Extensions.Logging.Abstractions;

namespace Lanverex.Tunnel.Tests;

public class TunnelConnectorTests
{
    [Fact]
    public async Task A_hop_parked_at_the_relay_is_spliced_to_the_local_endpoint()
    {
        // The 30-second token bounds every await, so a hang fails the test instead of blocking it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var local = new TcpListener(IPAddress.Loopback, 0);
        local.Start();
        // ReadExactlyAsync waits for all five bytes, the length of the message sent below, before
        // echoing them back.
        var echo = Task.Run(async () =>
        {
            using var client = await local.AcceptTcpClientAsync(cts.Token);
            var bytes = new byte[5];
            await client.GetStream().ReadExactlyAsync(bytes, cts.Token);
            await client.GetStream().WriteAsync(bytes, cts.Token);
        });
        // HttpListener needs a concrete port in its prefix, so a port-0 TcpListener borrows a free
        // port and releases it before the relay binds it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var relayPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var relay = new HttpListener { Prefixes = { $"http://127.0.0.1:{relayPort}/" } };
        relay.Start();
        var connector = new TunnelConnector("127.0.0.1", ((IPEndPoint)local.LocalEndpoint).Port,
            NullLogger.Instance) { ParkedTarget = 1 };
        var run = connector.RunAsync(new ConnectorPass("pase", new Uri($"ws://127.0.0.1:{relayPort}"),
            DateTime.UtcNow.AddHours(1)), _ => Task.FromResult<ConnectorPass?>(null), cts.Token);

        var hop = await relay.GetContextAsync();
        Assert.Equal((TunnelRoutes.Connect, "Bearer pase"),
            (hop.Request.Url!.AbsolutePath, hop.Request.Headers["Authorization"]));
        var socket = (await hop.AcceptWebSocketAsync(null)).WebSocket;
        await socket.SendAsync("hola!"u8.ToArray(), WebSocketMessageType.Binary, true, cts.Token);
        var reply = new byte[5];
        var received = await socket.ReceiveAsync(reply, cts.Token);

        Assert.Equal("hola!"u8.ToArray(), reply[..received.Count]);
        await echo;
        // The connector is cancelled only after the echo completes, and awaited so that it exits
        // before the local listener stops.
        cts.Cancel();
        await run;
        local.Stop();
    }
}
