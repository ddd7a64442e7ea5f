/*
 * Exposes HTTP routes for report templates and document designs as two minimal-API route groups,
 * each handler handing its work to ReportDesignerService. Minimal APIs bind request types from the
 * body, the ClaimsPrincipal from the current HttpContext, services from dependency injection and
 * the CancellationToken from request abortion. Handlers returning IResult choose their own status
 * code, while those returning a DTO have it written as a JSON 200 response. No route exists until
 * the Map extension methods are called on the app's route builder at startup.
 */
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Reporting;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class ReportDesignerEndpoints {
   /// <summary>
   /// Returns the builder it was given, so this call can be chained with the other Map*Endpoints
   /// extensions.
   /// </summary>
   public static IEndpointRouteBuilder MapReportDesignerEndpoints(this IEndpointRouteBuilder app) {
      RouteGroupBuilder group = app.MapGroup("/api/report-templates")
         .WithTags("ReportTemplates");

      _ = group.MapGet("/", ListTemplatesAsync);

      // The guid constraint keeps a non-GUID id from ever reaching GetTemplateAsync; routing finds
      // no match and such requests get 404.
      _ = group.MapGet("/{id:guid}", GetTemplateAsync);

      _ = group.MapGet("/{id:guid}/file", GetTemplateFileAsync);

      // POST and PUT share the root path and the ReportTemplateFile body type, so only the HTTP
      // method decides whether CreateAsync or SaveAsync runs.
      _ = group.MapPost("/", CreateTemplateAsync);

      _ = group.MapPut("/", SaveTemplateAsync);

      return app;
   }

   private static async Task<IResult> ListTemplatesAsync(
      System.Security.Claims.ClaimsPrincipal user,
      ActorResolver actorResolver,
      ReportDesignerService svc,
      CancellationToken ct) {
        var templates = await svc.ListAsync(ct);
        return Results.Ok(templates);
   }

   private static async Task<IResult> GetTemplateAsync(
      Guid id,
      System.Security.Claims.ClaimsPrincipal user,
      ActorResolver actorResolver,
      ReportDesignerService svc,
      CancellationToken ct) {
        var template = await svc.GetAsync(id, ct);
        // A null from GetAsync becomes 404 rather than a 200 with an empty body.
        return template is null ? Results.NotFound() : Results.Ok(template);
   }

   private static async Task<ReportTemplateFile> GetTemplateFileAsync(
       Guid id,
       System.Security.Claims.ClaimsPrincipal user,
       ActorResolver actorResolver,
       ReportDesignerService svc,
       CancellationToken ct) {
         var file = await svc.GetTemplateFileAsync(id, ct);
         return file;
   }

   private static async Task<ReportTemplateDto> CreateTemplateAsync(
      ReportTemplateFile req,
      System.Security.Claims.ClaimsPrincipal user,
      ActorResolver actorResolver,
      ReportDesignerService svc,
      CancellationToken ct) {
        var dto = await svc.CreateAsync(req, ct);
        return dto;
   }

   private static async Task<ReportTemplateDto> SaveTemplateAsync(
      ReportTemplateFile req,
      System.Security.Claims.ClaimsPrincipal user,
      ActorResolver actorResolver,
      ReportDesignerService svc,
      CancellationToken ct) {
        var dto = await svc.SaveAsync(req, ct);
        return dto;
   }
}

public static class DocumentDesignEndpoints {
   public static IEndpointRouteBuilder MapDocumentDesignEndpoints(this IEndpointRouteBuilder app) {
      RouteGroupBuilder group = app.MapGroup("/api/document-designs")
         .WithTags("DocumentDesigns");

      _ = group.MapGet("/active", ListActiveAsync);

      _ = group.MapGet("/", ListAccessibleAsync);

      // assign-context and assign-scope behave identically: AssignContextAsync forwards every
      // argument to AssignScopeAsync, so both routes end in AssignDesignToScopeAsync.
      _ = group.MapPost("/assign-context", AssignContextAsync);

      _ = group.MapPost("/assign-scope", AssignScopeAsync);

      _ = group.MapPost("/preview", PreviewAsync);

      _ = group.MapPost("/printed", RegisterPrintedDocumentAsync);

      return app;
   }

   private static async Task<IReadOnlyList<DocumentDesignDto>> ListActiveAsync(
       System.Security.Claims.ClaimsPrincipal user,
       ActorResolver actorResolver,
       ReportDesignerService svc,
       CancellationToken ct) {
        var designs = await svc.ListActiveForCurrentTenantAsync(ct);
        return designs;
   }

   private static async Task<IReadOnlyList<DocumentDesignDto>> ListAccessibleAsync(
       System.Security.Claims.ClaimsPrincipal user,
       ActorResolver actorResolver,
       ReportDesignerService svc,
       CancellationToken ct) {
        // Passes the caller's principal to the service, whereas ListActiveAsync passes none.
        var designs = await svc.ListAccessibleAsync(user, ct);
        return designs;
   }

   private static async Task<IResult> AssignContextAsync(
      AssignDocumentDesignRequest req,
      System.Security.Claims.ClaimsPrincipal user,
      ActorResolver actorResolver,
      ReportDesignerService svc,
      CancellationToken ct) {
         return await AssignScopeAsync(req, user, actorResolver, svc, ct);
   }

   private static async Task<IResult> AssignScopeAsync(
      AssignDocumentDesignRequest req,
      System.Security.Claims.ClaimsPrincipal user,
      ActorResolver actorResolver,
      ReportDesignerService svc,
      CancellationToken ct) {
         await svc.AssignDesignToScopeAsync(req, user, ct);
         // Returns an empty 200 once the assignment completes; an exception from the service
         // propagates to the pipeline instead.
         return Results.Ok();
   }

   private static async Task<PrintDocumentDto> PreviewAsync(
      PreviewDocumentRequest req,
      System.Security.Claims.ClaimsPrincipal user,
      ActorResolver actorResolver,
      ReportDesignerService svc,
      CancellationToken ct) {
         // Unpacks DesignId, SampleValues and Html from the request and passes the caller's
         // principal along with them.
         var result = await svc.RenderPreviewAsync(req.DesignId, req.SampleValues, req.Html, user, ct);
         return result;
   }

   private static async Task<IResult> RegisterPrintedDocumentAsync(
      RegisterPrintedDocumentRequest req,
      System.Security.Claims.ClaimsPrincipal user,
      ActorResolver actorResolver,
      ReportDesignerService svc,
      CancellationToken ct) {
         await svc.RegisterPrintedDocumentAsync(req, user, ct);
         return Results.Ok();
   }
}
