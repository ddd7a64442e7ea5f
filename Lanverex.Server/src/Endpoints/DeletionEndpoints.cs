/*
 * Exposes admin endpoints under /admin to check whether a record of a given MasterKind can be
 * deleted and to delete it with an optional moveTo id. Both resolve the caller through
 * ActorResolver before calling MasterDeletionService.
 */
using System.Security.Claims;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Endpoints del borrado de maestros.
/// </summary>
public static class DeletionEndpoints
{
    public static RouteGroupBuilder MapDeletion(this IEndpointRouteBuilder endpoints)
    {
        var group = endpoints.MapGroup("/admin");

        // The guid constraint means a request whose id segment is not a GUID does not match either
        // route.
        group.MapGet("/{kind}/{id:guid}/can-delete", VerificarPuedeBorrar);
        group.MapDelete("/{kind}/{id:guid}", BorrarConReubicacion);

        return group;
    }

    private static async Task<DeletionCheckDto> VerificarPuedeBorrar(
        MasterKind kind,
        Guid id,
        ClaimsPrincipal u,
        ActorResolver a,
        MasterDeletionService s,
        CancellationToken ct)
    {
        // The resolved actor is discarded, but Resolve still runs on the caller before the check.
        _ = a.Resolve(u);
        return await s.VerificarPuedeBorrarAsync(kind, id, ct);
    }

    /// <summary>
    /// moveTo is not in the route template, so it binds from the query string, as in
    /// ?moveTo=&lt;guid&gt;, and is null when omitted.
    /// </summary>
    private static async Task<DeletionResultDto> BorrarConReubicacion(
        MasterKind kind,
        Guid id,
        Guid? moveTo,
        ClaimsPrincipal u,
        ActorResolver a,
        MasterDeletionService s,
        CancellationToken ct)
    {
        var actor = a.Resolve(u);
        return await s.BorrarConReubicacionAsync(kind, id, moveTo, actor, ct);
    }
}
