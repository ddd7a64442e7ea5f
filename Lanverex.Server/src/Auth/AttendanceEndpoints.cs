using System.Security.Claims;
using Lanverex.Application.Auth;
using Lanverex.Contracts;

namespace Lanverex.Server.Auth;

public static class AttendanceEndpoints
{
    public static IEndpointRouteBuilder MapAttendanceEndpoints(this IEndpointRouteBuilder app)
    {
        // from and to bind from the query string; a missing or unparsable date fails binding
        // before the handler runs.
        app.MapGet("/api/attendance", async (
            DateOnly from, DateOnly to,
            ClaimsPrincipal user, ActorResolver a,
            AttendanceService svc, CancellationToken ct) =>
        {
            // The actor is loaded from the stored user, so the manager flag follows a role change
            // on this very request rather than the token's claims.
            var actor = await a.ResolveAsync(user, ct);
            return await svc.GetReportAsync(actor, actor.Has("users.manage"), from, to, ct);
        });

        // The guid constraint keeps non-GUID ids from matching this route.
        app.MapPost("/api/attendance/{id:guid}/close", (
            Guid id, CloseAttendanceRequest r,
            ClaimsPrincipal user, ActorResolver a,
            AttendanceService svc, CancellationToken ct) =>
            svc.CloseOwnAsync(id, r, a.From(user), ct));

        return app;
    }
}
