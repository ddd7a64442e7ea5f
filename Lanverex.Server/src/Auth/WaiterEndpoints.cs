/*
 * Maps two restaurant waiter routes that resolve the caller synchronously with ActorResolver.From
 * and hand that actor to WaiterService: a GET that lists waiters and a POST that creates one.
 */
using System.Security.Claims;
using Lanverex.Application.Auth;
using Lanverex.Application.Restaurant;
using Lanverex.Contracts;

namespace Lanverex.Server.Auth;

public static class WaiterEndpoints
{
    public static IEndpointRouteBuilder MapWaiterEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/restaurant/waiters", (
            ClaimsPrincipal user, ActorResolver a,
            WaiterService svc, CancellationToken ct) =>
            svc.ListAsync(a.From(user), ct));

        // Creation also passes StaffReader.FromJwt(user) to the service alongside the resolved
        // actor.
        app.MapPost("/api/restaurant/waiters", (
            SaveWaiterRequest r,
            ClaimsPrincipal user, ActorResolver a,
            WaiterService svc, CancellationToken ct) =>
            svc.CreateAsync(r, a.From(user), StaffReader.FromJwt(user), ct));

        return app;
    }
}
