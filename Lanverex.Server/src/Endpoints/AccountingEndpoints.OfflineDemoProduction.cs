/*
 * Registers authorized HTTP routes on a caller-supplied route group for three areas: resolving an
 * offline-held sale, reading, seeding or clearing demo data, and listing, previewing or running
 * production of articles. Every handler takes the same path: ActorResolver turns the request's
 * ClaimsPrincipal into an actor, and that actor goes with the request values to one service call
 * whose result is returned unchanged.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Enums;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// HTTP surface for resolving offline held sales, the demo data
/// service and production of articles from their recipes.
/// </summary>
public static class AccountingEndpoints
{
    /// <summary>
    /// Extension method that returns the same group, so it can be chained with other mappings; each
    /// path is relative to the group's prefix.
    /// </summary>
    public static RouteGroupBuilder MapProductionEndpoints(this RouteGroupBuilder group)
    {
        // The guid route constraint keeps ids that are not GUIDs from matching this route. This
        // route alone uses the push-access policy; every other route here requires admin or above.
        group.MapPost("/offline-sales/{id:guid}/resolve", async (
            Guid id,
            ResolveOfflineHeldRequest r,
            System.Security.Claims.ClaimsPrincipal u,
            ActorResolver a,
            OfflineSalesService s, CancellationToken ct) =>
        {
            // The actor is resolved first so the service receives who approved or rejected the
            // held sale.
            var actor = await a.ResolveAsync(u, ct);
            return await s.ResolveAsync(id, r.Approve, r.Notes, actor, ct);
        }).RequireAuthorization(RbacPolicies.RequirePushAccess);

        // GET, POST and DELETE share this path; the verb picks status, seeding or clearing.
        group.MapGet("/demo-data", async (
            System.Security.Claims.ClaimsPrincipal principal,
            ActorResolver actorResolver,
            DemoDataService svc, CancellationToken ct) =>
        {
            var actor = await actorResolver.ResolveAsync(principal, ct);
            return await svc.GetStatusAsync(actor, ct);
        }).RequireAuthorization(RbacPolicies.RequireAdminOrAbove);

        group.MapPost("/demo-data", async (
            System.Security.Claims.ClaimsPrincipal principal,
            ActorResolver actorResolver,
            DemoDataService svc, CancellationToken ct) =>
        {
            var actor = await actorResolver.ResolveAsync(principal, ct);
            return await svc.SeedAsync(actor, ct);
        }).RequireAuthorization(RbacPolicies.RequireAdminOrAbove);

        group.MapDelete("/demo-data", async (
            System.Security.Claims.ClaimsPrincipal principal,
            ActorResolver actorResolver,
            DemoDataService svc, CancellationToken ct) =>
        {
            var actor = await actorResolver.ResolveAsync(principal, ct);
            return await svc.ClearAsync(actor, ct);
        }).RequireAuthorization(RbacPolicies.RequireAdminOrAbove);

        group.MapGet("/production/producibles", async (
            System.Security.Claims.ClaimsPrincipal principal,
            ActorResolver actorResolver,
            ProductionService svc, CancellationToken ct) =>
        {
            var actor = await actorResolver.ResolveAsync(principal, ct);
            return await svc.ListProducibleArticlesAsync(actor, ct);
        }).RequireAuthorization(RbacPolicies.RequireAdminOrAbove);

        // Preview takes the same ProduceRequest as produce but passes only the article and
        // quantity, not RecipeId.
        group.MapPost("/production/preview", async (
            ProduceRequest r,
            System.Security.Claims.ClaimsPrincipal principal,
            ActorResolver actorResolver,
            ProductionService svc, CancellationToken ct) =>
        {
            var actor = await actorResolver.ResolveAsync(principal, ct);
            return await svc.GetProductionPreviewAsync(r.ArticleId, r.Quantity, actor, ct);
        }).RequireAuthorization(RbacPolicies.RequireAdminOrAbove);

        group.MapPost("/production/produce", async (
            ProduceRequest r,
            System.Security.Claims.ClaimsPrincipal principal,
            ActorResolver actorResolver,
            ProductionService svc, CancellationToken ct) =>
        {
            var actor = await actorResolver.ResolveAsync(principal, ct);
            // RecipeId is forwarded only here, to the call that produces the articles.
            return await svc.ProduceAsync(r.ArticleId, r.Quantity, r.RecipeId, actor, ct);
        }).RequireAuthorization(RbacPolicies.RequireAdminOrAbove);

        return group;
    }
}
