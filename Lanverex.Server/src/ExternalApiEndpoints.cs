/*
 * Exposes the external inventory API under /api/v1/external as minimal API routes: a stock query,
 * three write operations for movements, adjustments and transfers, and a transfer lookup by id.
 * Every handler takes ExternalInventoryService from dependency injection and passes it the bound
 * request and the request's cancellation token, so business rules and error results live in that
 * service.
 */
using Lanverex.Application;
using Lanverex.Application.Integrations;
using Lanverex.Contracts;
using Lanverex.Domain;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;

namespace Lanverex.Server;

internal static class ExternalApiEndpoints
{
    private const string RoutePattern = "/api/v1/external";

    public static void MapExternalApiEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // 1. Consulta de Stock
        endpoints.MapGet($"{RoutePattern}/inventory", async (HttpContext h, string? codigo, ExternalInventoryService s, CancellationToken ct) =>
        {
            // codigo binds from the query string and may be absent, in which case null reaches the
            // service.
            var muebles = await s.GetInventoryAsync(codigo, ct);
            // Only this route wraps its result in an envelope; with the default web JSON settings
            // it serializes as success and data properties.
            return Results.Ok(new { Success = true, Data = muebles });
        })
        .Produces<object>(StatusCodes.Status200OK);

        // 2. Registro de Movimiento
        endpoints.MapPost($"{RoutePattern}/movements", async (HttpContext h, ExternalMovementRequest request, ExternalInventoryService s, CancellationToken ct) =>
        {
            // Produces and ProducesProblem only describe responses for API metadata; this handler
            // builds no error response itself, so any 400 or 404 is not created here.
            var result = await s.RecordMovementAsync(request, ct);
            return result;
        })
        .Produces<ExternalMovementDto>(StatusCodes.Status200OK)
        .ProducesProblem(StatusCodes.Status400BadRequest)
        .ProducesProblem(StatusCodes.Status404NotFound);

        // 3. Registro de Ajuste
        endpoints.MapPost($"{RoutePattern}/adjustments", async (HttpContext h, ExternalAdjustmentRequest request, ExternalInventoryService s, CancellationToken ct) =>
        {
            var result = await s.RecordAdjustmentAsync(request, ct);
            return result;
        })
        .Produces<ExternalAdjustmentDto>(StatusCodes.Status200OK)
        .ProducesProblem(StatusCodes.Status400BadRequest)
        .ProducesProblem(StatusCodes.Status404NotFound);

        // 4. Registro de Transferencia (GrabaTrTd)
        endpoints.MapPost($"{RoutePattern}/transfers", async (HttpContext h, ExternalTransferRequest request, ExternalInventoryService s, CancellationToken ct) =>
        {
            var result = await s.RecordTransferAsync(request, ct);
            return result;
        })
        .Produces<ExternalTransferDto>(StatusCodes.Status200OK)
        .ProducesProblem(StatusCodes.Status400BadRequest);

        // 5. Transferencia por ID
        endpoints.MapGet($"{RoutePattern}/transfers/{{id}}", async (HttpContext h, Guid id, ExternalInventoryService s, CancellationToken ct) =>
        {
            // The doubled braces in the interpolated route escape to a literal {id} template; a
            // segment that does not parse as a Guid fails binding before this handler runs.
            var transfer = await s.GetTransferAsync(id, ct);
            return transfer;
        })
        .Produces<ExternalTransferDto>(StatusCodes.Status200OK)
        .ProducesProblem(StatusCodes.Status404NotFound);
    }
}
