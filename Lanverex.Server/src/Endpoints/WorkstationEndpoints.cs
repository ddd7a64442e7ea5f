/*
 * Adds workstation inventory routes to a caller-supplied route group: list, get, create, update
 * and deactivate, each delegating to WorkstationInventoryService. The write handlers map service
 * exceptions to status codes: argument errors to 400, code and persistence conflicts to 409, and
 * an unready store to 503. Each logs a warning tagged with the service name, plus the workstation
 * id when the route has one. Exceptions outside these types propagate.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Lanverex.Application.Admin;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Workstation Inventory contracts used by the internal lanverex-origin panel.
/// These routes intentionally do not depend on encrypted Licensing Mode capabilities:
/// the inventory evolution is an operational prerequisite for the POS generation
/// flow, not a per-station capability grant.
/// </summary>
public static class WorkstationEndpoints
{
    /// <summary>
    /// Paths are relative to the group, so the final URLs and any authorization come from the
    /// prefix and conventions the group carries. The int constraint makes non-numeric ids miss
    /// these routes.
    /// </summary>
    public static RouteGroupBuilder MapWorkstationEndpoints(this RouteGroupBuilder group)
    {
        group.MapGet("/workstations", ListAllAsync);
        group.MapGet("/workstations/{id:int}", GetAsync);
        group.MapPost("/workstations", CreateAsync);
        group.MapPut("/workstations/{id:int}", UpdateAsync);
        group.MapPost("/workstations/{id:int}/deactivate", DeactivateAsync);
        return group;
    }

    /// <summary>
    /// The list route has no filtering, paging or exception mapping; whatever ListAllAsync returns
    /// is the body.
    /// </summary>
    private static async Task<IResult> ListAllAsync(
        WorkstationInventoryService inventory,
        CancellationToken ct)
        => TypedResults.Ok(await inventory.ListAllAsync(ct));

    private static async Task<IResult> GetAsync(
        int id,
        WorkstationInventoryService inventory,
        CancellationToken ct)
    {
        var result = await inventory.GetAsync(id, ct);
        // A missing workstation yields an empty 404, unlike the write routes, which send a JSON
        // message.
        return result is null ? TypedResults.NotFound() : TypedResults.Ok(result);
    }

    private static async Task<IResult> CreateAsync(
        CreateWorkstationRequest request,
        WorkstationInventoryService inventory,
        ILogger<WorkstationInventoryService> logger,
        CancellationToken ct)
    {
        // The catch order decides which status a failure gets. Every branch logs before returning.
        // Only the 400 and the first 409 echo the exception message to the client.
        try
        {
            return TypedResults.Ok(await inventory.CreateAsync(request, ct));
        }
        catch (ArgumentException exception)
        {
            logger.LogWarning(exception, "POS {Component} create request rejected", nameof(WorkstationInventoryService));
            return Results.BadRequest(new { message = exception.Message });
        }
        catch (WorkstationCodeException exception)
        {
            logger.LogWarning(exception, "POS {Component} create request conflicted", nameof(WorkstationInventoryService));
            return Results.Conflict(new { message = exception.Message });
        }
        catch (PosStoreNotReadyException exception)
        {
            logger.LogWarning(exception, "POS {Component} create request was unavailable", nameof(WorkstationInventoryService));
            return Results.StatusCode(503);
        }
        catch (PosPersistenceException exception)
        {
            // The persistence failure kind picks the client message. A duplicate hardware id names
            // the violated constraint; any other kind gets a generic data-conflict text. Both are
            // returned as 409.
            var failure = exception.Failure.Kind == WorkstationPersistenceFailureKind.DuplicateHardwareId
                ? $"No se pudo registrar la estación porque un hardware_id ya existe: {exception.Failure.Constraint}."
                : "No se pudo registrar la estación: conflicto de datos.";
            logger.LogWarning(exception, "POS {Component} create failed with {FailureKind}", nameof(WorkstationInventoryService), exception.Failure.Kind);
            return Results.Conflict(new { message = failure });
        }
    }

    private static async Task<IResult> UpdateAsync(
        int id,
        UpdateWorkstationRequest request,
        WorkstationInventoryService inventory,
        ILogger<WorkstationInventoryService> logger,
        CancellationToken ct)
    {
        try
        {
            // Mirrors creation's mapping, with the route id added to every log entry so a failure
            // can be tied to one workstation.
            return TypedResults.Ok(await inventory.UpdateAsync(id, request, ct));
        }
        catch (ArgumentException exception)
        {
            logger.LogWarning(exception, "POS {Component} update request rejected for workstation {WorkstationId}", nameof(WorkstationInventoryService), id);
            return Results.BadRequest(new { message = exception.Message });
        }
        catch (WorkstationCodeException exception)
        {
            logger.LogWarning(exception, "POS {Component} update request conflicted for workstation {WorkstationId}", nameof(WorkstationInventoryService), id);
            return Results.Conflict(new { message = exception.Message });
        }
        catch (PosStoreNotReadyException exception)
        {
            logger.LogWarning(exception, "POS {Component} update request was unavailable for workstation {WorkstationId}", nameof(WorkstationInventoryService), id);
            return Results.StatusCode(503);
        }
        catch (PosPersistenceException exception)
        {
            var failure = exception.Failure.Kind == WorkstationPersistenceFailureKind.DuplicateHardwareId
                ? $"No se pudo actualizar porque el hardware_id ya pertenece a otra estación: {exception.Failure.Constraint}."
                : "No se pudo actualizar la estación: conflicto de datos.";
            logger.LogWarning(exception, "POS {Component} update failed for workstation {WorkstationId} with {FailureKind}", nameof(WorkstationInventoryService), id, exception.Failure.Kind);
            return Results.Conflict(new { message = failure });
        }
    }

    private static async Task<IResult> DeactivateAsync(
        int id,
        WorkstationInventoryService inventory,
        ILogger<WorkstationInventoryService> logger,
        CancellationToken ct)
    {
        // Deactivation maps only an unready store (503) and persistence failures (409). The
        // failure kind is logged, but the client always gets the same generic message.
        try
        {
            return TypedResults.Ok(await inventory.DeactivateAsync(id, ct));
        }
        catch (PosStoreNotReadyException exception)
        {
            logger.LogWarning(exception, "POS {Component} deactivation request was unavailable for workstation {WorkstationId}", nameof(WorkstationInventoryService), id);
            return Results.StatusCode(503);
        }
        catch (PosPersistenceException exception)
        {
            logger.LogWarning(exception, "POS {Component} deactivation failed for workstation {WorkstationId} with {FailureKind}", nameof(WorkstationInventoryService), id, exception.Failure.Kind);
            return Results.Conflict(new { message = "No se pudo desactivar la estación: conflicto de datos." });
        }
    }
}
