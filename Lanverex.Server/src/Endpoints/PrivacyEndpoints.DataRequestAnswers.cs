/*
 * Maps the privacy data-request routes under /api/privacy, all behind authentication: a paged list
 * gated by settings.manage, and an answer route that resolves the caller's actor before handing
 * it, with the request id and body, to PrivacyService.
 */
using System.Security.Claims;
using Lanverex.Application.Admin;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>Declaraciones juradas Ley 25.326 (OWASP A04/A09): derechos de acceso/rectificación/supresión.</summary>
public static class PrivacyEndpoints
{
    public static IEndpointRouteBuilder MapPrivacyEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/privacy").RequireAuthorization();

        group.MapGet("/data-requests", async (PrivacyService svc, CancellationToken ct,
            [AsParameters] PaginationParams page) =>
            Results.Ok(await svc.ListDataRequestsAsync(page.Page, page.PageSize, ct)))
            .RequirePermission("settings.manage");

        // The guid route constraint means a malformed id never reaches this handler; the route
        // does not match instead.
        group.MapPost("/data-requests/{id:guid}/answer",
            async (Guid id, AnswerDataRequestRequest dto, ClaimsPrincipal user,
                   ActorResolver actors, PrivacyService svc, CancellationToken ct) =>
            {
                // The actor is resolved before the service call, so the answer is recorded against
                // the signed-in caller.
                var actor = await actors.ResolveAsync(user, ct);
                return await svc.AnswerAsync(actor, id, dto, ct);
            });

        return app;
    }
}
