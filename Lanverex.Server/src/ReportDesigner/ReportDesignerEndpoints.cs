/*
 * Registers the authenticated HTTP endpoints for publishing, archiving, rendering, previewing,
 * print preparation and duplication of report templates. Each handler first resolves an actor from
 * the caller's claims through ActorResolver, then delegates to ReportDesignerService and turns the
 * service result into an HTTP response.
 */
using System.Security.Claims;
using Lanverex.Application.Reporting;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.ReportDesigner;

/// <summary>Endpoints del diseñador de reportes (todos requieren JWT).</summary>
public static class ReportDesignerEndpoints
{
    public static IEndpointRouteBuilder MapReportDesignerEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // The service's return value is sent back as-is, so PublishAsync decides the response
        // shape and status.
        endpoints.MapPost("/api/report-templates/{id:guid}/publish", async (
            Guid id, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            // The actor is resolved before any service call so the service receives who is acting,
            // not raw claims.
            var actor = await a.ResolveAsync(u, ct);
            return await s.PublishAsync(id, actor, ct);
        }).RequireAuthorization();

        endpoints.MapDelete("/api/report-templates/{id:guid}", async (
            Guid id, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct);
            // DELETE archives through the service: true gives 204 No Content, false gives 404 Not
            // Found.
            return await s.ArchiveAsync(id, actor, ct)
                ? Results.NoContent()
                : Results.NotFound();
        }).RequireAuthorization();

        endpoints.MapPost("/api/report-templates/render", async (
            RenderReportRequest req, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct);
            var doc = await s.RenderAsync(req, actor, ct);
            // A null document from RenderAsync is reported as 404.
            if (doc is null) return Results.NotFound();
            return Results.Ok(doc);
        }).RequireAuthorization();

        endpoints.MapPost("/api/report-templates/render-assigned", async (
            RenderAssignedReportRequest req, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct);
            // Only InvalidOperationException is turned into 400 with its message; any other
            // exception propagates out of the handler.
            try
            {
                var doc = await s.RenderAssignedAsync(req, actor, ct);
                // Null here means no published template is assigned to the report type, so this
                // answers 409 Conflict rather than 404.
                if (doc is null) return Results.Conflict("No hay plantilla publicada asignada a este tipo de reporte.");
                return Results.Ok(doc);
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(ex.Message);
            }
        }).RequireAuthorization();

        endpoints.MapPost("/api/reports/preview", async (
            PreviewDocumentRequest req, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct);
            var doc = await s.BuildPreviewAsync(req, actor, ct);
            if (doc is null) return Results.NotFound();
            return Results.Ok(doc);
        }).RequireAuthorization();

        endpoints.MapPost("/api/reports/prepare-print", async (
            PreviewDocumentRequest req, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct);
            // Takes the same request type as the preview endpoint, but passes the service result
            // straight through.
            return await s.PrepareSilentPrintAsync(req, actor, ct);
        }).RequireAuthorization();

        endpoints.MapPost("/api/report-templates/{id:guid}/duplicate", async (
            Guid id, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct);
            return await s.DuplicateAsync(id, actor, ct);
        }).RequireAuthorization();

        // Returning the same builder lets startup code chain further mappings.
        return endpoints;
    }
}
