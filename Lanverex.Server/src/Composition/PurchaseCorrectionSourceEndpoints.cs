/*
 * Registers the purchase correction routes on a caller-supplied route group: read the current
 * correction, create one, and list all corrections of a purchase. Each handler binds the purchase
 * id from the route and passes the principal, actor resolver and cancellation token to
 * RequestActor.WithActor. Inside the callback it calls PurchaseCorrectionService with the actor
 * and token that WithActor supplies.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Composition;

/// <summary>
/// Correction v2 — POST/GET <c>/correction</c>, plus the list of corrections of a purchase.
/// </summary>
internal static class PurchaseCorrectionSourceEndpoints
{
    public static RouteGroupBuilder MapPurchaseCorrectionSourceEndpoints(this RouteGroupBuilder group)
    {
        // The {id:guid} constraint means a segment that is not a GUID never matches this route.
        // Reading needs only the tenant-read policy.
        group.MapGet("/purchases/{id:guid}/correction",
            (Guid id, ClaimsPrincipal user, ActorResolver actors, PurchaseCorrectionService service, CancellationToken ct) =>
                RequestActor.WithActor(user, actors, ct, (actor, t) => service.GetAsync(id, actor, t)))
            .WithName("GetPurchaseCorrection")
            .RequireAuthorization(PosPolicies.TenantRead)
            .RequireRateLimiting(PosRateLimits.Device);

        // Same path as the GET and told apart only by verb. Creating a correction needs
        // tenant-write rather than tenant-read.
        group.MapPost("/purchases/{id:guid}/correction",
            (Guid id, ClaimsPrincipal user, ActorResolver actors, PurchaseCorrectionService service, CancellationToken ct) =>
                RequestActor.WithActor(user, actors, ct, (actor, t) => service.CreateAsync(id, actor, t)))
            .WithName("CreatePurchaseCorrection")
            .RequireAuthorization(PosPolicies.TenantWrite)
            .RequireRateLimiting(PosRateLimits.Device);

        group.MapGet("/purchases/{id:guid}/corrections",
            (Guid id, ClaimsPrincipal user, ActorResolver actors, PurchaseCorrectionService service, CancellationToken ct) =>
                RequestActor.WithActor(user, actors, ct, (actor, t) => service.ListAsync(id, actor, t)))
            .WithName("ListPurchaseCorrections")
            .RequireAuthorization(PosPolicies.TenantRead)
            .RequireRateLimiting(PosRateLimits.Device);

        // Returns the same group so registration calls can be chained.
        return group;
    }
}
