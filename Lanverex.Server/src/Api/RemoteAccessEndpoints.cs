/*
 * Exposes the remote-access switch at api/v1/system/remote-access: a GET that reports it and a PUT
 * that changes it, both needing a session and the settings.manage permission. Both answer with the
 * same RemoteAccessDto built by Describe, so the client sees the stored switches and the tunnel's
 * status right after saving.
 */
using System.Security.Claims;
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Lanverex.Server.Tunnel;

namespace Lanverex.Server.Api;

/// <summary>Acceso desde Internet: el interruptor del local y el estado del túnel.</summary>
public static class RemoteAccessEndpoints
{
    public static IEndpointRouteBuilder MapRemoteAccessApi(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("api/v1/system/remote-access").RequireAuthorization();

        group.MapGet("", (ClaimsPrincipal user, RemoteAccessStore store, TunnelClient tunnel, IRequestOrigin origin) =>
            Describe(user, store, tunnel, origin)).RequirePermission("settings.manage");

        group.MapPut("", (SaveRemoteAccessRequest request, ClaimsPrincipal user, RemoteAccessStore store, TunnelClient tunnel,
            IRequestOrigin origin) =>
        {
            // A cloud server has no shop network to reach: there is nothing to switch.
            if (!store.Applies)
            {
                throw AppException.Validation("remote.not_available", "El acceso desde Internet no aplica a este servidor.");
            }

            // Saves both switches as sent. The tunnel status in the reply is read as it stands at
            // that moment.
            store.Save(request.Enabled, request.AllowPos);
            return Describe(user, store, tunnel, origin);
        }).RequirePermission("settings.manage");

        return app;
    }

    private static RemoteAccessDto Describe(ClaimsPrincipal user, RemoteAccessStore store, TunnelClient tunnel, IRequestOrigin origin)
    {
        var status = tunnel.Status;
        // The final flag is true when either the request origin is remote or the token marks a
        // remote session.
        return new RemoteAccessDto(store.Applies, store.Enabled, store.AllowPos, status.Code, status.Message,
            status.Address, status.ConnectedSinceUtc, origin.IsRemote || JwtTokenService.IsRemoteSession(user));
    }
}
