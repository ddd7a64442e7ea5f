/*
 * Maps retail branch and warehouse endpoints onto route patterns the caller supplies, and each one
 * calls StoreService with the current actor. The two list endpoints go through
 * RetailSiteGuard.RequireSelected, which takes the resolver, SiteScope and user and gives a site
 * id to the query callback. The create and save endpoints call the service directly with the
 * request body and actor id.
 */
using System.Security.Claims;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Retail;

public static class RetailCompleteEndpoints
{
    /// <summary>
    /// The explicit type argument fixes the list type the callback returns. The nullable active
    /// filter is passed on unchanged, so leaving it out of the request passes null.
    /// </summary>
    public static RouteHandlerBuilder MapGetBranches(
        this IEndpointRouteBuilder endpoints, string pattern) =>
        endpoints.MapGet(pattern,
            (bool? active, ClaimsPrincipal user, ActorResolver actorResolver, StoreService stores, SiteScope scope, CancellationToken ct) =>
                RetailSiteGuard.RequireSelected<IReadOnlyList<BranchDto>>(
                    actorResolver,
                    scope,
                    user,
                    siteId => stores.GetBranchesAsync(siteId, active, ct)));

    public static RouteHandlerBuilder MapCreateBranch(
        this IEndpointRouteBuilder endpoints, string pattern) =>
        endpoints.MapPost(pattern,
            (SaveBranchRequest request, ClaimsPrincipal user, ActorResolver actorResolver, StoreService stores, CancellationToken ct) =>
                stores.CreateBranchAsync(request, actorResolver.CurrentActorId(user), ct));

    /// <summary>
    /// Unlike MapCreateBranch, this takes the branch id from the route and passes it separately
    /// from the request body.
    /// </summary>
    public static RouteHandlerBuilder MapSaveBranch(
        this IEndpointRouteBuilder endpoints, string pattern) =>
        endpoints.MapPut(pattern,
            (Guid id, SaveBranchRequest r, ClaimsPrincipal u, ActorResolver a, StoreService s, CancellationToken ct) =>
                s.SaveBranchAsync(id, r, a.CurrentActorId(u), ct));

    public static RouteHandlerBuilder MapGetWarehouses(
        this IEndpointRouteBuilder endpoints, string pattern) =>
        endpoints.MapGet(pattern,
            (bool? active, ClaimsPrincipal user, ActorResolver actorResolver, StoreService stores, SiteScope scope, CancellationToken ct) =>
                RetailSiteGuard.RequireSelected<IReadOnlyList<WarehouseDto>>(
                    actorResolver,
                    scope,
                    user,
                    siteId => stores.GetWarehousesAsync(siteId, active, ct)));

    /// <summary>
    /// Mapped as POST with no id parameter, so the service receives only the request body and the
    /// actor id.
    /// </summary>
    public static RouteHandlerBuilder MapSaveWarehouse(
        this IEndpointRouteBuilder endpoints, string pattern) =>
        endpoints.MapPost(pattern,
            (SaveWarehouseRequest request, ClaimsPrincipal user, ActorResolver actorResolver, StoreService stores, CancellationToken ct) =>
                stores.SaveWarehouseAsync(request, actorResolver.CurrentActorId(user), ct));
}
