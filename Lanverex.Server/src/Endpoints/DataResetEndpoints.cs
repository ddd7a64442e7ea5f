/*
 * Exposes admin HTTP endpoints under /admin for running a data reset and for reading, entering and
 * ending training mode. Each handler resolves the calling actor from the request's ClaimsPrincipal
 * through ActorResolver, then delegates to DataResetService or TrainingService and returns that
 * service's DTO as the response.
 */
using System.Security.Claims;
using Lanverex.Application.Admin;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Endpoints del wipe de datos y del modo training.
/// </summary>
public static class DataResetEndpoints
{
    /// <summary>
    /// Returns the group so the caller can attach conventions, such as authorization, to all four
    /// routes at once.
    /// </summary>
    public static RouteGroupBuilder MapDataReset(this IEndpointRouteBuilder endpoints)
    {
        var group = endpoints.MapGroup("/admin");

        group.MapPost("/data-reset", EjecutarReset);
        group.MapGet("/training", ObtenerEstado);
        group.MapPost("/training", EntrarTraining);
        group.MapPost("/training/end", SalirTraining);

        return group;
    }

    private static async Task<DataResetResultDto> EjecutarReset(
        DataResetRequest req,
        ClaimsPrincipal user,
        ActorResolver actorResolver,
        DataResetService service,
        CancellationToken ct)
    {
        // Resolve runs before the service, so if it throws, the reset never starts.
        var actor = actorResolver.Resolve(user);
        return await service.EjecutarAsync(req, actor, ct);
    }

    private static async Task<TrainingStatusDto> ObtenerEstado(
        ClaimsPrincipal user,
        ActorResolver actorResolver,
        TrainingService service,
        CancellationToken ct)
    {
        // The actor is discarded because reading the status takes none, but Resolve still runs
        // first on the caller.
        _ = actorResolver.Resolve(user);
        return await service.ObtenerEstadoAsync(ct);
    }

    private static async Task<TrainingStatusDto> EntrarTraining(
        ClaimsPrincipal user,
        ActorResolver actorResolver,
        TrainingService service,
        CancellationToken ct)
    {
        var actor = actorResolver.Resolve(user);
        return await service.EntrarAsync(actor, ct);
    }

    private static async Task<TrainingEndResultDto> SalirTraining(
        EndTrainingRequest req,
        ClaimsPrincipal user,
        ActorResolver actorResolver,
        TrainingService service,
        CancellationToken ct)
    {
        var actor = actorResolver.Resolve(user);
        return await service.SalirAsync(req, actor, ct);
    }
}
