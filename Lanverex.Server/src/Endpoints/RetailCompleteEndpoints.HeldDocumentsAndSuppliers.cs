/*
 * Maps HTTP routes for held documents, inventory adjustments and suppliers onto the given route
 * builder. Each write route resolves the caller from the request's claims principal through
 * ActorResolver and passes only the user id, with the request data, to an application service. The
 * supplier read routes take no actor. The held-document routes share a group path and tag, while
 * the inventory routes are mapped on the builder directly with paths that have no leading slash.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Retail;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static partial class RetailCompleteEndpoints
{
    public static IEndpointRouteBuilder MapRetailCompleteEndpoints(this IEndpointRouteBuilder endpoints)
    {
        var heldDocuments = endpoints.MapGroup("/api/retail/held-documents").WithTags("HeldDocuments");
        heldDocuments.MapPut("/{id:guid}", async (Guid id, SaveHeldDocumentRequest r, ClaimsPrincipal u, ActorResolver a, HeldDocumentService s, CancellationToken ct) =>
        {
            var actor = a.ResolveUser(u);
            // The route id replaces any Id sent in the body, so the URL decides which held
            // document is saved.
            return await s.SaveAsync(actor.UserId, r with { Id = id }, ct);
        })
        .WithName("SaveHeldDocument").Produces<HeldDocumentDto>(200);

        heldDocuments.MapDelete("/{id:guid}", async (Guid id, ClaimsPrincipal u, ActorResolver a, HeldDocumentService s, CancellationToken ct) =>
        {
            var actor = a.ResolveUser(u);
            // A true result from the service gives 204 with no body, and false gives 404.
            return await s.DeleteAsync(actor.UserId, id, ct) ? Results.NoContent() : Results.NotFound();
        })
        .WithName("DeleteHeldDocument");

        // OperationKeys is injected per request and handed to the service along with the body.
        endpoints.MapPost("inventory/adjustments", async (
            FullAdjustmentRequest request,
            ClaimsPrincipal user,
            ActorResolver actorResolver,
            InventoryService service,
            OperationKeys operationKeys,
            CancellationToken cancellationToken) =>
        {
            var actor = actorResolver.ResolveUser(user);
            return await service.PostAdjustmentAsync(actor.UserId, request, operationKeys, cancellationToken);
        })
        .Produces<AdjustmentDto>();

        endpoints.MapGet("inventory/suppliers", async (
            string? q,
            InventoryOpsService service,
            CancellationToken cancellationToken) =>
            await service.ListSuppliersAsync(q, cancellationToken))
            .Produces<IReadOnlyList<SupplierDto>>();

        // skip and take are passed on as given, null included, because this route sets no defaults
        // or limits.
        endpoints.MapGet("inventory/suppliers/page", async (
            string? q,
            int? skip,
            int? take,
            InventoryOpsService service,
            CancellationToken cancellationToken) =>
            await service.ListSuppliersPageAsync(q, skip, take, cancellationToken))
            .Produces<PagedResult<SupplierDto>>();

        endpoints.MapPost("inventory/suppliers", async (
            SaveSupplierRequest request,
            ClaimsPrincipal user,
            ActorResolver actorResolver,
            InventoryOpsService service,
            CancellationToken cancellationToken) =>
        {
            var actor = actorResolver.ResolveUser(user);
            return await service.SaveSupplierAsync(actor.UserId, request, cancellationToken);
        })
        .Produces<SupplierDto>();
        // Returning the same builder lets the caller chain further mappings.
        return endpoints;
    }
}
