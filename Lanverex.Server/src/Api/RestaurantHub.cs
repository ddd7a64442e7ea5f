using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;

namespace Lanverex.Server.Api;

/// <summary>
/// Live updates of the restaurant (floor, kitchen, menu, delivery): the tills and kitchen displays
/// connect here with their session token and receive "changed" with what changed, to reload it.
/// </summary>
[Authorize]
public sealed class RestaurantHub : Hub;

/// <summary>
/// Endpoint metadata: the change this route publishes is not sent back to the connection of the
/// caller, which already shows it.
/// </summary>
public sealed class NoEchoToCaller
{
    public static readonly NoEchoToCaller Instance = new();
}

/// <summary>
/// Publishes restaurant changes to every connection of <see cref="RestaurantHub"/>. On a route marked
/// <see cref="NoEchoToCaller"/>, the connection the request names in
/// <see cref="RestaurantLiveHeaders.Connection"/> is left out.
/// </summary>
public sealed class SignalRRestaurantEvents(IHubContext<RestaurantHub> hub, IHttpContextAccessor http) : IRestaurantEvents
{
    public Task PublishAsync(RestaurantChange change, CancellationToken ct = default)
    {
        var context = http.HttpContext;
        var origin = context?.GetEndpoint()?.Metadata.GetMetadata<NoEchoToCaller>() is null
            ? null
            : context.Request.Headers[RestaurantLiveHeaders.Connection].ToString();
        var clients = string.IsNullOrEmpty(origin) ? hub.Clients.All : hub.Clients.AllExcept(origin);
        return clients.SendAsync("changed", change, ct);
    }
}
