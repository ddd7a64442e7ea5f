/*
 * Registers three retention-certificate routes in a group guarded by the retail-read policy:
 * preview over both GET and POST, and send over POST. Each handler takes a supplier id, a
 * retention kind and a from/to date range, resolves the acting user from the principal, and passes
 * all of them to RetentionCertificateService. Both preview routes make the same PreviewAsync call
 * and wrap its DTO in a 200 response.
 */
using System.Security.Claims;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// HTTP endpoints for retention certificate generation.
/// All sit under /api/retention and require retail.read.
/// </summary>
public static class RetentionEndpoints
{
    public static IEndpointRouteBuilder MapRetentionEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/retention")
            .RequireAuthorization(LanverexPolicies.RequireRetailRead)
            .WithTags("Retention");

        // These patterns have no route parameters, and the scalar arguments carry no binding
        // attributes, so minimal APIs read supplierId, kind, from and to from the query string.
        group.MapGet(
            "/preview",
            async (
                Guid supplierId,
                RetentionType kind,
                DateOnly from,
                DateOnly to,
                ClaimsPrincipal user,
                ActorResolver actors,
                RetentionCertificateService service,
                CancellationToken ct) =>
            {
                var actorId = actors.RequireFrom(user);
                var dto = await service.PreviewAsync(supplierId, kind, from, to, actorId, ct);
                return Results.Ok(dto);
            });

        // Same body as the GET preview. POST callers still supply the arguments in the query
        // string, not in the request body.
        group.MapPost(
            "/preview",
            async (
                Guid supplierId,
                RetentionType kind,
                DateOnly from,
                DateOnly to,
                ClaimsPrincipal user,
                ActorResolver actors,
                RetentionCertificateService service,
                CancellationToken ct) =>
            {
                var actorId = actors.RequireFrom(user);
                var dto = await service.PreviewAsync(supplierId, kind, from, to, actorId, ct);
                return Results.Ok(dto);
            });

        group.MapPost(
            "/send",
            async (
                Guid supplierId,
                RetentionType kind,
                DateOnly from,
                DateOnly to,
                ClaimsPrincipal user,
                ActorResolver actors,
                RetentionCertificateService service,
                CancellationToken ct) =>
            {
                var actorId = actors.RequireFrom(user);
                var result = await service.SendAsync(supplierId, kind, from, to, actorId, ct);
                // Not wrapped in Results.Ok, so the framework serializes whatever SendAsync
                // returns as the response.
                return result;
            });

        return app;
    }
}
