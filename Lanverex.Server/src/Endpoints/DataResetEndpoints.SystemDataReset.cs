/*
 * Maps a master-only route group for data resets: a GET that returns an overview and a POST that
 * performs the reset. Both handlers resolve the calling actor from the authenticated principal,
 * pass the actor id with the work to DataResetService, and return that service's DTO directly so
 * the framework serializes it.
 */
using System.Security.Claims;
using Lanverex.Application.Admin;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// HTTP endpoints for the data-reset feature. All endpoints are
/// master-only; requests without the master role are refused.
/// </summary>
public static class DataResetEndpoints
{
    public static IEndpointRouteBuilder MapDataResetEndpoints(this IEndpointRouteBuilder app)
    {
        // Fails fast on a null builder before any routes are registered.
        ArgumentNullException.ThrowIfNull(app);

        var group = app.MapGroup("/api/system/data-reset")
            .RequireAuthorization(LanverexPolicies.RequireMaster)
            .WithTags("Data Reset");

        group.MapGet("/overview", GetOverview);
        // The empty pattern maps the POST to the group prefix itself, so a reset is a POST to
        // /api/system/data-reset.
        group.MapPost("", ExecuteReset);

        return app;
    }

    private static async Task<DataResetOverviewDto> GetOverview(
        ClaimsPrincipal user,
        ActorResolver actors,
        DataResetService service,
        CancellationToken ct)
    {
        var actorId = actors.RequireFrom(user);
        var overview = await service.GetOverviewAsync(actorId, ct);
        return overview;
    }

    private static async Task<DataResetResultDto> ExecuteReset(
        DataResetRequest request,
        ClaimsPrincipal user,
        ActorResolver actors,
        DataResetService service,
        CancellationToken ct)
    {
        var actorId = actors.RequireFrom(user);
        var result = await service.ResetAsync(request, actorId, ct);
        return result;
    }
}
