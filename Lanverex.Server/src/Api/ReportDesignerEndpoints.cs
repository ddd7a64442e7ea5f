/*
 * Registers the report designer HTTP API under the "api/v1" route group. Every handler follows the
 * same path: it resolves the caller's claims into an Actor through ActorResolver, then passes that
 * actor, along with any route id, request body and cancellation token, to one
 * ReportDesignerService method. Most routes return the service result unchanged. The render and
 * preview routes wrap the returned bytes as a PDF download, and delete and assign answer with 204
 * No Content.
 */
namespace Lanverex.Server.Api;

using System.Security.Claims;
using Lanverex.Application;
using Lanverex.Application.Reporting;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

public static class ReportDesignerEndpoints
{
    public static IEndpointRouteBuilder MapReportDesignerApi(this IEndpointRouteBuilder app)
    {
        // RequireAuthorization on the group applies to every route mapped on b below, so
        // unauthenticated calls are rejected before any handler or service code runs.
        RouteGroupBuilder b = app.MapGroup("api/v1").RequireAuthorization();

        b.MapGet("report-sources", async (ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            Actor actor = await ResolveActorAsync(u, a, ct);
            // Sources is called synchronously, so only the actor lookup is awaited in this
            // handler.
            return s.Sources(actor);
        });
        b.MapGet("report-templates", async (ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            Actor actor = await ResolveActorAsync(u, a, ct);
            return await s.ListAsync(actor, ct);
        });
        // The guid constraint means a non-GUID id does not match this route at all, so the request
        // gets a 404 instead of reaching the handler.
        b.MapGet("report-templates/{id:guid}", async (Guid id, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            Actor actor = await ResolveActorAsync(u, a, ct);
            return await s.GetAsync(actor, id, ct);
        });
        // The request body is bound from JSON; create uses its own request type, separate from the
        // one that PUT saves with.
        b.MapPost("report-templates", async (CreateReportTemplateRequest r, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            Actor actor = await ResolveActorAsync(u, a, ct);
            return await s.CreateAsync(actor, r, ct);
        });
        b.MapPut("report-templates/{id:guid}", async (Guid id, SaveReportTemplateRequest r, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            Actor actor = await ResolveActorAsync(u, a, ct);
            return await s.SaveAsync(actor, id, r, ct);
        });
        b.MapPost("report-templates/{id:guid}/duplicate", async (Guid id, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            Actor actor = await ResolveActorAsync(u, a, ct);
            return await s.DuplicateAsync(actor, id, ct);
        });
        b.MapDelete("report-templates/{id:guid}", async (Guid id, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            Actor actor = await ResolveActorAsync(u, a, ct);
            // DeleteAsync yields no value, so the handler builds the 204 response itself.
            await s.DeleteAsync(actor, id, ct);
            return Results.NoContent();
        });
        b.MapPost("report-templates/render", async (RenderReportRequest r, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            Actor actor = await ResolveActorAsync(u, a, ct);
            (byte[] bytes, var file) = await s.RenderAsync(actor, r, ct);
            // The content type is fixed as PDF whatever the service produced, and passing a file
            // name makes the response an attachment download with that name.
            return Results.File(bytes, "application/pdf", file);
        });
        b.MapPost("report-templates/render-assigned", async (RenderAssignedReportRequest r, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            Actor actor = await ResolveActorAsync(u, a, ct);
            (byte[] bytes, string file)? rendered = await s.RenderAssignedReportAsync(actor, r.ReportKey, r.From, r.To, r.Filters, ct);
            // A null result is sent as 204 with an empty body rather than an error, so clients
            // must handle a successful response that has no file.
            return rendered is null
                ? Results.NoContent()
                : Results.File(rendered.Value.bytes, "application/pdf", rendered.Value.file);
        });
        b.MapPost("report-templates/preview-document", async (PreviewDocumentRequest r, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            Actor actor = await ResolveActorAsync(u, a, ct);
            (byte[] bytes, var file) = await s.PreviewDocumentAsync(actor, r, ct);
            return Results.File(bytes, "application/pdf", file);
        });
        // This takes the same body as the preview route above, but it returns the service result
        // directly instead of wrapping bytes as a file.
        b.MapPost("report-templates/preview-document/print", async (PreviewDocumentRequest r, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            Actor actor = await ResolveActorAsync(u, a, ct);
            return await s.PreviewDocumentPrintAsync(actor, r, ct);
        });
        b.MapPost("report-templates/{id:guid}/restore-factory", async (Guid id, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            Actor actor = await ResolveActorAsync(u, a, ct);
            return await s.RestoreFactoryAsync(actor, id, ct);
        });
        b.MapGet("report-templates/{id:guid}/export", async (Guid id, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            Actor actor = await ResolveActorAsync(u, a, ct);
            return await s.ExportAsync(actor, id, ct);
        });
        // The import body type is ReportTemplateFile rather than one of the request records, and
        // it is handed to the service unchanged.
        b.MapPost("report-templates/import", async (ReportTemplateFile f, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            Actor actor = await ResolveActorAsync(u, a, ct);
            return await s.ImportAsync(actor, f, ct);
        });

        b.MapGet("document-designs", async (ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            Actor actor = await ResolveActorAsync(u, a, ct);
            return await s.DocumentDesignsAsync(actor, ct);
        });
        // This PUT targets the collection path, so the assignment is identified entirely by the
        // request body.
        b.MapPut("document-designs", async (AssignDocumentDesignRequest r, ClaimsPrincipal u, ActorResolver a, ReportDesignerService s, CancellationToken ct) =>
        {
            Actor actor = await ResolveActorAsync(u, a, ct);
            await s.AssignAsync(actor, r, ct);
            return Results.NoContent();
        });
        // Returning the builder lets the caller chain further Map calls.
        return app;
    }

    /// <summary>
    /// This is the only place the endpoints turn claims into an Actor. It is internal, so it can be
    /// used elsewhere in the assembly.
    /// </summary>
    internal static Task<Actor> ResolveActorAsync(ClaimsPrincipal user, ActorResolver actors, CancellationToken ct) =>
        actors.ResolveAsync(user, ct);
}
