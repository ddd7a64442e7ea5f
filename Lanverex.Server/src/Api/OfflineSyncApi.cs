/*
 * Registers one POST route for offline audit uploads: it resolves the caller's actor from the
 * request's claims principal, then passes the upload body, actor and cancellation token to the
 * offline sales service and returns whatever that service produces.
 */
using Microsoft.AspNetCore.Authorization;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

/// <summary>
/// Operational offline-sync endpoints for the POS client in-store.
/// </summary>
public static class OfflineSyncApi
{
    public static IEndpointRouteBuilder MapOfflineSync(this IEndpointRouteBuilder app)
    {
        app.MapPost("/api/ops/offline/audit-uploads", async (
            OfflineAuditUploadRequest request,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors,
            OfflineSalesService offline,
            CancellationToken ct) =>
        {
            var actor = actors.From(user);
            var result = await offline.UploadAsync(request, actor, ct);
            return result;
        });

        // Returning the same builder lets callers chain further route mappings.
        return app;
    }
}
