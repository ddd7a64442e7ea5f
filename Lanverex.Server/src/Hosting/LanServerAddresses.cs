using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Lanverex.Application.Abstractions;
using Lanverex.Server.Tunnel;

namespace Lanverex.Server.Hosting;

/// <summary>
/// The addresses the workstations reach this server at: each port it listens on (the tunnel's
/// internal one aside) on each IPv4 address of this machine's active networks. A server that
/// listens only on loopback is not reachable from the LAN and reports nothing.
/// </summary>
public sealed class LanServerAddresses(IServer server, TunnelEndpoint tunnel) : IServerAddresses
{
    public IReadOnlyList<string> LanUrls()
    {
        var listening = (server.Features.Get<IServerAddressesFeature>()?.Addresses ?? [])
            .Select(a => new Uri(a.Replace("://+", "://0.0.0.0").Replace("://*", "://0.0.0.0")))
            .Where(u => u.Port != tunnel.Port)
            .ToList();
        var result = new List<string>();
        foreach (var uri in listening)
        {
            if (uri.Host is "0.0.0.0" or "[::]")
            {
                result.AddRange(LocalAddresses().Select(ip => $"{uri.Scheme}://{ip}:{uri.Port}"));
            }
            else if (IPAddress.TryParse(uri.Host, out var ip) && !IPAddress.IsLoopback(ip))
            {
                result.Add($"{uri.Scheme}://{uri.Host}:{uri.Port}");
            }
        }

        return result.Distinct().ToList();
    }

    public bool ListensOnLan() => LanUrls().Count > 0;

    private static IEnumerable<IPAddress> LocalAddresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .ToList();
        }
        catch (NetworkInformationException)
        {
            return [];
        }
    }
}
