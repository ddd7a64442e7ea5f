using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Lanverex.Contracts;
using Lanverex.Server.Tunnel;
namespace Lanverex.Server.Hosting;
/// <summary>
/// This server's own address for itself, and nothing else. It is read-only: the web always
/// uses its own server.
/// </summary>
public sealed class SelfServerEndpoint(
    IServer server,
    IConfiguration configuration,
    TunnelEndpoint tunnel) : IServerEndpoint
{
    private Uri? _cached;
    /// <summary>
    /// Only a resolved address is cached. A null result is tried again on the next read.
    /// </summary>
    public Uri? BaseAddress => _cached ??= Resolve();
    public bool IsConfigurable => false;
    public void Set(Uri baseAddress) => throw new NotSupportedException(
        "La web usa siempre su propio servidor.");
    private Uri? Resolve()
    {
        // The tunnel's own address never becomes the self address.
        var configured = configuration["Lanverex:Server:SelfUrl"];
        // A configured SelfUrl wins over the listening addresses, and it must be an absolute URI.
        if (configured is { Length: > 0 }) return new Uri(configured);
        var addresses = (server.Features.Get<IServerAddressesFeature>()?.Addresses ?? [])
            .Where(a => !a.EndsWith($":{tunnel.Port}", StringComparison.Ordinal)
                     && !a.EndsWith($":{tunnel.Port}/", StringComparison.Ordinal))
            .ToList();
        // Plain http is preferred when the server listens on both.
        var address = addresses.FirstOrDefault(a => a.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                   ?? addresses.FirstOrDefault();
        if (address is null) return null;
        // 0.0.0.0 is where the server LISTENS, not where we ask.
        var uri = new Uri(address.Replace("://+", "://localhost").Replace("://*", "://localhost"));
        var host = uri.Host is "0.0.0.0" or "[::]" or "::" ? "localhost" : uri.Host;
        return new UriBuilder(uri.Scheme, host, uri.Port, "/").Uri;
    }
}
