/*
 * Lists and saves retail label scale definitions through LabelScaleService. Saving first resolves
 * the acting user from the request's ClaimsPrincipal via ActorResolver, so the service receives
 * who made the change alongside the request.
 */
using System.ComponentModel.DataAnnotations;
using Lanverex.Application;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Microsoft.AspNetCore.Mvc;
using Lanverex.Server.Auth;

namespace Lanverex.Server;

internal static class LabelScaleEndpoints
{
    private const string RoutePattern = "/api/retail/label-scales";

    public static void MapLabelScaleEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet($"{RoutePattern}/", async (LabelScaleService service, CancellationToken ct) =>
        {
            var items = await service.ListAsync(ct);
            return items;
        })
        .WithName("RetailListLabelScales")
        .WithMetadata(new Microsoft.AspNetCore.Http.HttpMethodMetadata(new[] { "GET" }));

        endpoints.MapPost($"{RoutePattern}/", async (SaveLabelScaleRequest request, System.Security.Claims.ClaimsPrincipal principal, ActorResolver actorResolver, LabelScaleService service, CancellationToken ct) =>
        {
            // Resolution happens before the save because SaveAsync takes the actor as an argument;
            // the framework binds the principal from the current HttpContext.User.
            var actor = actorResolver.Resolve(principal);
            var result = await service.SaveAsync(request, actor, ct);
            return result;
        })
        .WithName("RetailSaveLabelScale")
        .WithMetadata(new Microsoft.AspNetCore.Http.HttpMethodMetadata(new[] { "POST" }));
    }
}
