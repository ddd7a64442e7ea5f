/*
 * Maps HTTP routes to list, create, update and delete novelties through PayrollService, giving
 * each call the caller's ClaimsPrincipal and an ActorResolver so the service decides who is
 * acting. Handlers do no validation or shaping of their own and only forward the bound parameters
 * and the request's CancellationToken.
 */
using Lanverex.Application.Payroll;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using System.Security.Claims;

namespace Lanverex.Server.Endpoints;

public static class NoveltyEndpoints
{
    /// <summary>
    /// Extension on the route builder, so these paths are relative to whatever group or prefix the
    /// caller passes in.
    /// </summary>
    public static void MapNoveltyEndpoints(this IEndpointRouteBuilder api)
    {
        // year, month and half are non-nullable ints bound from the query string, so a missing or
        // non-numeric value fails binding with 400 before the service runs.
        api.MapGet("/novelties", async (
            int year,
            int month,
            int half,
            ClaimsPrincipal user,
            ActorResolver actorResolver,
            PayrollService svc,
            CancellationToken ct) =>
        {
            // The service's result is returned unchanged, so its type sets the response body and
            // status.
            var result = await svc.ListNovelties(year, month, half, user, actorResolver, ct);
            return result;
        })
        .WithName("Novelty_List")
        .WithOpenApi()
        .Produces<IReadOnlyList<NoveltyDto>>(200)
        .Produces(400);

        api.MapPost("/novelties", async (
            SaveNoveltyRequest req,
            ClaimsPrincipal user,
            ActorResolver actorResolver,
            PayrollService svc,
            CancellationToken ct) =>
        {
            var result = await svc.CreateNovelty(req, user, actorResolver, ct);
            return result;
        })
        .WithName("Novelty_Create")
        .WithOpenApi()
        .Produces<NoveltyDto>(200)
        .Produces(400);

        // An id segment that does not parse as a Guid fails binding and yields 400.
        api.MapPut("/novelties/{id}", async (
            Guid id,
            SaveNoveltyRequest req,
            ClaimsPrincipal user,
            ActorResolver actorResolver,
            PayrollService svc,
            CancellationToken ct) =>
        {
            var result = await svc.UpdateNovelty(id, req, user, actorResolver, ct);
            return result;
        })
        .WithName("Novelty_Update")
        .WithOpenApi()
        .Produces<NoveltyDto>(200)
        .Produces(400);

        api.MapDelete("/novelties/{id}", async (
            Guid id,
            ClaimsPrincipal user,
            ActorResolver actorResolver,
            PayrollService svc,
            CancellationToken ct) =>
        {
            // Any result from DeleteNovelty is discarded, so the response is 204 whenever this
            // call completes without throwing.
            await svc.DeleteNovelty(id, user, actorResolver, ct);
            return Results.NoContent();
        })
        .WithName("Novelty_Delete")
        .WithOpenApi()
        .Produces(204)
        .Produces(400);
    }
}
