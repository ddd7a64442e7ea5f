using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Lanverex.Application;

namespace Lanverex.Server.Auth;

/// <summary>
/// The permission requirement attached to an endpoint, kept in its route metadata.
/// </summary>
public sealed record PermissionRequirement(IReadOnlyList<string> AnyOf);

/// <summary>
/// Marker metadata: this endpoint is reachable from a store unit linking in (because its client
/// signs in directly, through the central store account).
/// </summary>
public sealed record SessionOnlyRequirement;

/// <summary>
/// Endpoint-level permission metadata: the annotation on the endpoint declares the requirement and
/// an endpoint filter enforces it, instead of a permission guard called from the first line of
/// every handler.
/// </summary>
public static class EndpointPermissionExtensions
{
    /// <summary>
    /// Gates the endpoint behind any of the permission keys (a handler with alternative callers
    /// lists all of them).
    /// </summary>
    public static TBuilder RequirePermission<TBuilder>(this TBuilder builder, params string[] anyOf)
        where TBuilder : IEndpointConventionBuilder
    {
        // An empty list would refuse every caller, because Any over no keys is false, so the
        // mistake is rejected when the endpoint is mapped.
        if (anyOf.Length == 0)
        {
            throw new ArgumentException("Indique al menos un permiso.", nameof(anyOf));
        }

        // The metadata only exposes the keys to code that reads endpoint metadata; the filter
        // below does the enforcing.
        builder.WithMetadata(new PermissionRequirement(anyOf));
        builder.AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            // The actor is loaded from the stored user, not from token claims, so a role edit
            // applies on this very request.
            var actor = await http.RequestServices
                .GetRequiredService<ActorResolver>()
                .ResolveAsync(http.User, http.RequestAborted);
            // Holding any one of the listed keys is enough.
            if (!anyOf.Any(actor.Has))
            {
                throw AppException.Forbidden("auth.permission_required", "No tiene permiso para esta acción.");
            }

            return await next(context);
        });
        return builder;
    }

    /// <summary>
    /// Marks the endpoint as directly-callable on a store unit: its client signs in itself, so the
    /// endpoint's own permission logic decides.
    /// </summary>
    public static TBuilder RequireSessionOnly<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder
    {
        // This adds metadata only, with no filter, so nothing is enforced here.
        builder.WithMetadata(new SessionOnlyRequirement());
        return builder;
    }
}
