using System.Security.Authentication;

namespace Lanverex.Server.Licensing;

/// <summary>Fronteras de transporte hacia la nube: las mismas para toda llamada saliente del servidor local. El
/// manejador sólo negocia TLS 1.2 o superior; el guardia deja pasar https y, para desarrollo local, http hacia
/// loopback o los dominios *.test y *.localhost.</summary>
public static class CloudTransport
{
  /// <summary>TLS 1.2 como suelo. SSL2, SSL3 y TLS 1.0/1.1 están obsoletos (RFC 8996) y se rechazan al negociar.</summary>
  public const SslProtocols Protocols = SslProtocols.Tls12 | SslProtocols.Tls13;

  /// <summary>
  /// Pooled connections are recycled every 10 minutes, so DNS changes are picked up instead of one
  /// connection being reused indefinitely.
  /// </summary>
  public static SocketsHttpHandler CreateHandler() => new()
  {
    SslOptions = { EnabledSslProtocols = Protocols },
    PooledConnectionLifetime = TimeSpan.FromMinutes(10),
  };

  /// <summary>
  /// Plain http passes only for loopback or hosts ending in .test or .localhost. Any other scheme,
  /// or http to a public host, is refused.
  /// </summary>
  public static bool IsAllowed(Uri uri)
    => uri.Scheme == Uri.UriSchemeHttps
      || (uri.Scheme == Uri.UriSchemeHttp && (uri.IsLoopback || uri.Host.EndsWith(".test", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)));
}

public sealed class CloudTlsGuardHandler : DelegatingHandler
{
  protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
  {
    var uri = request.RequestUri;
    // A request with no URI is passed on without this check.
    if (uri is not null && !CloudTransport.IsAllowed(uri))
      throw new HttpRequestException($"La conexión con la nube debe ser https (TLS 1.2 o superior); se rechazó {uri.Scheme}://{uri.Host}.");
    return base.SendAsync(request, ct);
  }
}
