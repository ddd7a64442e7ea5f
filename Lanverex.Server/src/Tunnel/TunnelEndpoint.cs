using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Lanverex.Server.Tunnel;

/// <summary>
/// El puerto interno del túnel en 127.0.0.1 y el secreto que se genera al arrancar.
/// </summary>
public sealed class TunnelEndpoint
{
    public const string RemoteHeader = "X-Lanverex-Remote";
    public const string RemoteIpHeader = "X-Lanverex-Remote-Ip";

    /// <summary>
    /// A new 64-character hex secret is made on every start, so it only links components of the
    /// same running process.
    /// </summary>
    public string Secret { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    public string Url => $"http://127.0.0.1:{Port}";

    public TunnelEndpoint(int port) => Port = port;

    public int Port { get; }

    /// <summary>
    /// A null or empty value never matches, and FixedTimeEquals returns false when the lengths
    /// differ.
    /// </summary>
    public bool MatchesSecret(string? value) =>
        value is { Length: > 0 } && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(value), Encoding.ASCII.GetBytes(Secret));

    /// <summary>Un puerto libre en loopback.</summary>
    public static int FreePort()
    {
        // Port 0 makes the OS pick a free loopback port, and the probe releases it when disposed.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
