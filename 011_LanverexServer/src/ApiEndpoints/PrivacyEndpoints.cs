using System.Security.Claims;
using Lanverex.Application.Admin;
using Lanverex.Contracts;
using Lanverex.Domain.Tenancy;
using Lanverex.Server.Auth;
using Lanverex.Server.Licensing;

namespace Lanverex.Server.ApiEndpoints;

/// <summary>Privacidad y datos personales (tenant actual).</summary>
public static class PrivacyEndpoints
{
    public static IEndpointRouteBuilder MapPrivacyEndpoints(this IEndpointRouteBuilder routes)
    {
        // The group sets no policy; each route adds Admin itself, so a new route here gets no
        // authorization from the group.
        RouteGroupBuilder g = routes.MapGroup("/api/privacy")
            .WithTenantScope();

        g.MapGet("/overview", GetOverviewAsync).RequireAuthorization(LanverexPolicies.Admin);
        g.MapGet("/data-requests", GetDataRequestsAsync).RequireAuthorization(LanverexPolicies.Admin);
        g.MapPost("/data-requests", PostDataRequestAsync).RequireAuthorization(LanverexPolicies.Admin);

        return routes;
    }

    private static async Task<PrivacyOverviewDto> GetOverviewAsync(
        ClaimsPrincipal u,
        ActorResolver a,
        PrivacyService s,
        CloudBackupService cloud,
        CancellationToken ct)
    {
        TenantContext ctx = CurrentTenantContext.Get()!;
        (int? id, _) = await a.ResolveAsync(u, ct);
        // The last cloud export size is read on each request and passed as a long.
        PrivacyOverviewDto o = await s.GetOverviewAsync(ctx.CompanyId, id, (long)cloud.LastExportBytes, ct);
        return o;
    }

    private static async Task<IReadOnlyList<DataRequestDto>> GetDataRequestsAsync(
        bool? open,
        ClaimsPrincipal u,
        ActorResolver a,
        PrivacyService s,
        CancellationToken ct)
    {
        TenantContext ctx = CurrentTenantContext.Get()!;
        (int? id, _) = await a.ResolveAsync(u, ct);
        // Only an explicit open=true passes true; a missing or false value both pass false. The
        // limit of 50 is fixed.
        return await s.ListAsync(ctx.CompanyId, id, open == true, 50, ct);
    }

    private static async Task<DataRequestDto> PostDataRequestAsync(
        SaveDataRequestRequest r,
        ClaimsPrincipal u,
        ActorResolver a,
        PrivacyService s,
        CancellationToken ct)
    {
        TenantContext ctx = CurrentTenantContext.Get()!;
        (int? id, _) = await a.ResolveAsync(u, ct);
        // Type and Notes are forwarded without checks here.
        return await s.CreateAsync(ctx.CompanyId, id, r.Type, r.Notes, ct);
    }
}
