/*
 * Maps the self-service privacy routes under /me/privacy. Each route resolves the caller through
 * ActorResolver and delegates to PrivacyService. The group requires an authenticated user, and
 * every route also adds the privacy.acl.manage policy.
 */
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Admin;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Lanverex.Server.Licensing;

namespace Lanverex.Server.Endpoints;

public static class PrivacyEndpoints
{
    public static IEndpointRouteBuilder MapPrivacyEndpoints(this IEndpointRouteBuilder app)
    {
        // Autoservicio del titular.
        var me = app.MapGroup("/me/privacy").WithTags("Privacy").RequireAuthorization();

        // Both the group's authentication requirement and this route's policy must pass.
        me.MapGet("/", async (
            System.Security.Claims.ClaimsPrincipal u, ActorResolver a,
            PrivacyService s, CloudBackupService cloud, CancellationToken ct) =>
        {
            var ov = await s.OverviewAsync(a.From(u), ct);
            // The with expression copies the overview, replacing only CloudBackupAvailable with
            // CloudBackupService.IsAvailable.
            return ov with { CloudBackupAvailable = cloud.IsAvailable };
        })
            .RequireAuthorization("privacy.acl.manage");

        me.MapPost("/requests", async (
            SaveDataRequestRequest r,
            System.Security.Claims.ClaimsPrincipal u, ActorResolver a,
            PrivacyService s, CancellationToken ct) =>
        {
            var d = await s.SaveRequestAsync(r, a.From(u), ct);
            return d;
        })
            .RequireAuthorization("privacy.acl.manage");

        // open is an optional query value; when it is omitted, ListRequestsAsync receives null.
        me.MapGet("/requests", async (
            bool? open,
            System.Security.Claims.ClaimsPrincipal u, ActorResolver a,
            PrivacyService s, CancellationToken ct) =>
        {
            var ls = await s.ListRequestsAsync(open, a.From(u), ct);
            return ls;
        })
            .RequireAuthorization("privacy.acl.manage");

        return app;
    }
}
