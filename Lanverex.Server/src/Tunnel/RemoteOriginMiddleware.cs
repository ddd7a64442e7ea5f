using System.Net;
using Microsoft.AspNetCore.Http;

namespace Lanverex.Server.Tunnel;

/// <summary>
/// Quién es el de enfrente. Dos caminos:
/// - lo que llega desde loopback al puerto del túnel: la IP real sale de X-Forwarded-For
///   y el esquema de X-Forwarded-Proto;
/// - lo que llega desde loopback con el secreto del túnel en su cabecera: la IP viene en la suya.
/// Cualquier otra conexión entra como local. Las cabeceras del secreto se quitan siempre.
/// </summary>
public sealed class RemoteOriginMiddleware(RequestDelegate next, TunnelEndpoint tunnel)
{
    public Task InvokeAsync(HttpContext context)
    {
        var connection = context.Connection;
        var headers = context.Request.Headers;

        // A null remote address counts as loopback.
        var loopbackPeer = connection.RemoteIpAddress is null || IPAddress.IsLoopback(connection.RemoteIpAddress);
        string? clientIp = null;

        // A LocalPort of 0 is excluded so that an unset port can never match.
        var isTunnelOrigin = connection.LocalPort == tunnel.Port && connection.LocalPort != 0 && loopbackPeer;

        if (isTunnelOrigin)
        {
            // La IP real es la última que añadió el túnel.
            var xff = headers["X-Forwarded-For"].ToString().Split(',');
            // This takes the last entry, the one the tunnel appended, because earlier entries come
            // from the client. "a, b, c" gives "c". With no header the result is empty and no IP
            // is recorded.
            clientIp = xff[^1].Trim();
            // Only the exact value "https" changes the scheme.
            if (headers["X-Forwarded-Proto"] == "https") context.Request.Scheme = "https";
        }
        else if (loopbackPeer && tunnel.MatchesSecret(headers[TunnelEndpoint.RemoteHeader]))
        {
            isTunnelOrigin = true;
            clientIp = headers[TunnelEndpoint.RemoteIpHeader].ToString();
        }

        // No va al resto de la aplicación.
        headers.Remove(TunnelEndpoint.RemoteHeader);
        // Both headers are removed on every request, local ones included, so the secret and the
        // claimed IP never reach later middleware.
        headers.Remove(TunnelEndpoint.RemoteIpHeader);

        if (isTunnelOrigin)
        {
            // An empty or unparseable IP leaves the feature with a null address and keeps the
            // loopback RemoteIpAddress.
            var ipAddr = IPAddress.TryParse(clientIp, out var addr) ? addr : null;
            context.Features.Set(new RemoteOriginFeature(ipAddr?.ToString()));
            if (ipAddr is not null) connection.RemoteIpAddress = ipAddr;
        }

        return next(context);
    }
}
