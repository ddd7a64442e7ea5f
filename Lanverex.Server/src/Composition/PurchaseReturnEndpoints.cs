/*
 * Registers supplier-return routes on a caller-supplied route group and sorts them into a write
 * sub-group and a read sub-group with different authorization policies. Each handler binds a
 * request body or route id and passes the principal, actor resolver and cancellation token to
 * RequestActor.WithActor. Inside the callback it calls PurchaseReturnService.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Composition;

/// <summary>
/// Supplier-return library v1 — the return (<c>POST /returns</c>) plus the
/// supplier credit-note endpoints (<c>POST /credit-note-request</c>, <c>POST /supplier-credit-note</c>).
/// The writes keep the normal supplier-write policy.
/// </summary>
internal static class PurchaseReturnEndpoints
{
    public static RouteGroupBuilder MapPurchaseReturnEndpoints(this RouteGroupBuilder group)
    {
        // MapGroup with an empty prefix adds no path segment. These routes keep the outer group's
        // prefix while requiring supplier-write authorization and the device rate limit.
        var write = group.MapGroup(string.Empty)
            .RequireAuthorization(PosPolicies.SupplierWrite)
            .RequireRateLimiting(PosRateLimits.Device);
        // A second empty-prefix group lets read routes share that prefix while requiring only
        // tenant-read.
        var read = group.MapGroup(string.Empty)
            .RequireAuthorization(PosPolicies.TenantRead)
            .RequireRateLimiting(PosRateLimits.Device);

        write.MapPost("/returns",
                (CreatePurchaseReturnRequest request, ClaimsPrincipal user, ActorResolver actors, PurchaseReturnService service, CancellationToken ct) =>
                    RequestActor.WithActor(user, actors, ct, (actor, t) => service.CreateReturnAsync(request, actor, t)))
            .WithName("CreatePurchaseReturn");

        // Takes the same CreatePurchaseReturnRequest body as /returns but sends it to the
        // credit-note request method instead of creating a return.
        write.MapPost("/credit-note-request",
                (CreatePurchaseReturnRequest request, ClaimsPrincipal user, ActorResolver actors, PurchaseReturnService service, CancellationToken ct) =>
                    RequestActor.WithActor(user, actors, ct, (actor, t) => service.RequestSupplierCreditNoteAsync(request, actor, t)))
            .WithName("CreateSupplierCreditNoteRequest");

        write.MapPost("/supplier-credit-note",
                (CreateSupplierCreditNoteRequest request, ClaimsPrincipal user, ActorResolver actors, PurchaseReturnService service, CancellationToken ct) =>
                    RequestActor.WithActor(user, actors, ct, (actor, t) => service.CreateSupplierCreditNoteAsync(request, actor, t)))
            .WithName("CreateSupplierCreditNote");

        read.MapGet("/purchases/{purchaseId:guid}/returnable",
                (Guid purchaseId, ClaimsPrincipal user, ActorResolver actors, PurchaseReturnService service, CancellationToken ct) =>
                    RequestActor.WithActor(user, actors, ct, (actor, t) => service.GetReturnableAsync(purchaseId, actor, t)))
            .WithName("GetReturnablePurchase");

        // Returns the outer group, not either sub-group, so later chained mappings inherit none of
        // the write or read policies.
        return group;
    }
}
