/*
 * Maps the POS health routes onto four handlers: a summary from LanverexHealthService, plus list,
 * record and resolve operations on LanverexHealthIncidentService. The write handlers turn service
 * exceptions into HTTP status codes. They log under the LanverexHealthService logger category,
 * with the incident service's name as the component. Any exception type they do not catch
 * propagates to the host.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Lanverex.Application.Admin.Licensing;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// POS liveness and degradation surface.
/// </summary>
public static class LanverexHealthEndpoints
{
    /// <summary>Registers the summary and incident-specific POS health contracts.</summary>
    public static IEndpointRouteBuilder MapLanverexHealthEndpoints(this IEndpointRouteBuilder routes)
    {
        routes.MapGet("/api/admin/lanverex-health", GetSummaryAsync);
        routes.MapGet("/api/admin/lanverex-health/incidents", ListIncidentsAsync);
        routes.MapPost("/api/admin/lanverex-health/incidents", RecordIncidentAsync);
        routes.MapPost("/api/admin/lanverex-health/incidents/{id:long}/resolve", ResolveIncidentAsync);
        return routes;
    }

    private static async Task<IResult> GetSummaryAsync(
        LanverexHealthService health,
        CancellationToken cancellationToken)
        => TypedResults.Ok(await health.GetSummaryAsync(cancellationToken));

    /// <summary>
    /// The query parameter names are the parameter names as written. take is passed through as null
    /// when omitted, and resolved incidents are left out unless include_resolved=true.
    /// </summary>
    private static async Task<IResult> ListIncidentsAsync(
        LanverexHealthIncidentService incidents,
        int? take,
        bool include_resolved = false,
        CancellationToken cancellationToken = default)
    {
        var results = await incidents.ListAsync(take, include_resolved, cancellationToken);
        return TypedResults.Ok(results);
    }

    private static async Task<IResult> RecordIncidentAsync(
        LanverexHealthIncidentRequest? request,
        LanverexHealthIncidentService incidents,
        ILogger<LanverexHealthService> logger,
        CancellationToken cancellationToken)
    {
        // Validation failures (ArgumentException) become 400 with the exception message in the
        // body and a warning. Persistence failures become 503 with an error log, so a caller can
        // tell a bad signal from a store that cannot accept it. A null body is passed on to
        // RecordAsync rather than rejected here.
        try
        {
            return TypedResults.Ok(await incidents.RecordAsync(request, cancellationToken));
        }
        catch (ArgumentException exception)
        {
            logger.LogWarning(
                exception,
                "POS {Component} incident signal rejected {ErrorCode}",
                nameof(LanverexHealthIncidentService),
                LicensingCapabilityMessages.StatusCode(LicensingCapabilityError.InvalidRequest));
            return Results.BadRequest(new { message = exception.Message });
        }
        catch (PosIncidentPersistenceException exception)
        {
            logger.LogError(
                exception,
                "POS {Component} could not persist signal {ErrorCode}",
                nameof(LanverexHealthIncidentService),
                LicensingCapabilityMessages.StatusCode(LicensingCapabilityError.PersistenceFailed));
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        }
    }

    private static async Task<IResult> ResolveIncidentAsync(
        long id,
        LanverexHealthIncidentService incidents,
        ILogger<LanverexHealthService> logger,
        CancellationToken cancellationToken)
    {
        // Only persistence failures are mapped here, to 503. The incident id goes into the log so
        // the failed resolution can be matched later.
        try
        {
            return TypedResults.Ok(await incidents.ResolveAsync(id, cancellationToken));
        }
        catch (PosIncidentPersistenceException exception)
        {
            logger.LogError(
                exception,
                "POS {Component} resolution is unavailable for signal {IncidentId}",
                nameof(LanverexHealthIncidentService),
                id);
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        }
    }
}
