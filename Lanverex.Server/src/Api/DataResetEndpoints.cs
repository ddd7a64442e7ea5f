/*
 * Maps the data-reset and training-mode endpoints under api/v1 for authenticated users. Each
 * handler first resolves the caller through ActorResolver, then delegates to DataResetService or
 * TrainingService and returns their result as the response.
 */
using System.Security.Claims;
using Lanverex.Application;
using Lanverex.Application.Admin;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

/// <summary>Reinicio de datos y modo de formación.</summary>
public static class DataResetEndpoints
{
    public static IEndpointRouteBuilder MapDataResetApi(this IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("api/v1").RequireAuthorization();

        api.MapGet("data-reset", async (ClaimsPrincipal user, ActorResolver actors,
            DataResetService resets, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            return await resets.OverviewAsync(actor, ct);
        });

        // DataResetRequest is bound from the JSON body, so the reset options travel in the POST
        // payload rather than in the URL.
        api.MapPost("data-reset", async (DataResetRequest r, ClaimsPrincipal user, ActorResolver actors,
            DataResetService resets, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            return await resets.ResetAsync(actor, r, ct);
        });

        api.MapGet("training", async (ClaimsPrincipal user, ActorResolver actors,
            TrainingService training, CancellationToken ct) =>
        {
            // The resolved actor is not used here because Status() takes no arguments, but
            // ActorResolver still runs for the current user before the status is read.
            await actors.ResolveAsync(user, ct);
            return training.Status();
        });

        api.MapPost("training/start", async (ClaimsPrincipal user, ActorResolver actors,
            TrainingService training, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            return await training.StartAsync(actor, ct);
        });

        // Ending training takes an EndTrainingRequest body, while starting it takes none.
        api.MapPost("training/end", async (EndTrainingRequest r, ClaimsPrincipal user,
            ActorResolver actors, TrainingService training, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            return await training.EndAsync(actor, r, ct);
        });

        return app;
    }
}
