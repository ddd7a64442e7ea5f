/*
 * Registers three authenticated /api routes for printing product labels and for reading or
 * replacing the label template. Each handler first resolves the caller's company from the claims
 * principal through ActorResolver. It then passes that id, with any request body, to LabelService.
 * The company given to the service therefore comes from the signed-in user, not from the route.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

/// <summary>
/// Impresión de etiquetas de producto y su plantilla configurable
/// (GET/PUT /api/label-profile).
/// </summary>
public static class LabelEndpoints
{
    public static IEndpointRouteBuilder MapLabelEndpoints(this IEndpointRouteBuilder app)
    {
        // RequireAuthorization on the group applies to every route mapped from it, so all three
        // handlers share the same authorization requirement.
        var group = app.MapGroup("/api").RequireAuthorization();

        group.MapPost("/labels", async (
            LabelRequest r, ClaimsPrincipal? u, ActorResolver a,
            LabelService s, CancellationToken ct) =>
        {
            var companyId = await u.TenantRequiredAsync(a, ct);
            return await s.PrintAsync(companyId, r, ct);
        });

        group.MapGet("/label-profile", async Task<Ok<LabelProfileDto>> (
            ClaimsPrincipal? user, ActorResolver actors,
            LabelService labels, CancellationToken ct) =>
        {
            var companyId = await user.TenantRequiredAsync(actors, ct);
            return TypedResults.Ok(await labels.GetProfileAsync(companyId, ct));
        });

        // The response is whatever SaveProfileAsync returns, not the submitted body.
        group.MapPut("/label-profile", async Task<Ok<LabelProfileDto>> (
            LabelProfileDto profile, ClaimsPrincipal? user, ActorResolver actors,
            LabelService labels, CancellationToken ct) =>
        {
            var companyId = await user.TenantRequiredAsync(actors, ct);
            return TypedResults.Ok(
                await labels.SaveProfileAsync(companyId, profile, ct));
        });

        return app;
    }
}
