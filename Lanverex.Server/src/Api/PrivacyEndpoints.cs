using System.Security.Claims;
using Lanverex.Application.Admin;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Lanverex.Server.Licensing;

namespace Lanverex.Server.Api;

/// <summary>Privacidad y datos personales (habeas data).</summary>
public static class PrivacyEndpoints
{
    public static IEndpointRouteBuilder MapPrivacyApi(this IEndpointRouteBuilder routes)
    {
        // The service checks settings.manage on every call; the group only asks for a session.
        RouteGroupBuilder g = routes.MapGroup("api/v1/privacy")
            .RequireAuthorization();

        g.MapGet("", GetOverviewAsync);
        g.MapGet("requests", GetDataRequestsAsync);
        g.MapPost("requests", PostDataRequestAsync);
        g.MapPut("requests/{id:guid}", PutDataRequestAsync);
        g.MapPost("requests/{id:guid}/answer", AnswerDataRequestAsync);

        return routes;
    }

    private static async Task<PrivacyOverviewDto> GetOverviewAsync(
        ClaimsPrincipal u,
        ActorResolver a,
        PrivacyService s,
        CloudBackupService cloud,
        CancellationToken ct)
    {
        // The cloud counts as a processor only while this installation can back up to it.
        return await s.OverviewAsync(await a.ResolveAsync(u, ct), cloud.Status().Available, ct);
    }

    private static async Task<IReadOnlyList<DataRequestDto>> GetDataRequestsAsync(
        bool? open,
        ClaimsPrincipal u,
        ActorResolver a,
        PrivacyService s,
        CancellationToken ct)
    {
        // Only an explicit open=true passes true; a missing or false value both pass false.
        return await s.ListAsync(await a.ResolveAsync(u, ct), open == true, ct);
    }

    private static async Task<DataRequestDto> PostDataRequestAsync(
        SaveDataRequestRequest r,
        ClaimsPrincipal u,
        ActorResolver a,
        PrivacyService s,
        CancellationToken ct)
    {
        return await s.SaveAsync(await a.ResolveAsync(u, ct), null, r, ct);
    }

    private static async Task<DataRequestDto> PutDataRequestAsync(
        Guid id,
        SaveDataRequestRequest r,
        ClaimsPrincipal u,
        ActorResolver a,
        PrivacyService s,
        CancellationToken ct)
    {
        return await s.SaveAsync(await a.ResolveAsync(u, ct), id, r, ct);
    }

    private static async Task<DataRequestDto> AnswerDataRequestAsync(
        Guid id,
        AnswerDataRequestRequest r,
        ClaimsPrincipal u,
        ActorResolver a,
        PrivacyService s,
        CancellationToken ct)
    {
        return await s.AnswerAsync(await a.ResolveAsync(u, ct), id, r, ct);
    }
}
