/*
 * Exposes business reports under api/v1. Each handler resolves the caller's actor from the
 * ClaimsPrincipal, passes it with the bound route, query or body values to BusinessReportService,
 * BusinessAnalysisService or RetentionCertificateService, and returns their result. These paths
 * start with the /api segment, which ApiExceptionHandler checks before turning an exception into
 * an ApiError.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Lanverex.Application;
using Lanverex.Application.Reporting.Business;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

/// <summary>
/// Informes de negocio (<see cref="BusinessReportService"/>): ejecución por clave,
/// filtros para la pantalla, los análisis de ventas y compras y los certificados de
/// retención. La autorización por recurso concreto la hace el servicio; aquí solo se
/// exige un usuario autenticado.
/// </summary>
public static class BusinessReportEndpoints
{
    public static IEndpointRouteBuilder MapBusinessReportApi(this IEndpointRouteBuilder app)
    {
        // RequireAuthorization on the group covers every endpoint mapped below, so none of them
        // needs its own authorization call.
        var api = app.MapGroup("api/v1").RequireAuthorization();

        // The key comes from the route, and ReportQuery, a complex type on a POST, is read from
        // the JSON request body.
        api.MapPost("reports/run/{key}", async (string key, ReportQuery q, ClaimsPrincipal user,
            ActorResolver actors, BusinessReportService reports, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            return await reports.RunAsync(actor, key, q, ct);
        });

        api.MapGet("reports/filters", async (ClaimsPrincipal user, ActorResolver actors,
            BusinessReportService reports, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            return await reports.FiltersAsync(actor, ct);
        });

        // The from and to values are non-nullable, so a request without them is rejected at
        // binding, while the nullable filters may be left out and arrive as null.
        api.MapGet("reports/analysis/sales", async (DateOnly from, DateOnly to, Guid? branchId,
            Guid? registerId, Guid? sellerId, bool? electronic,
            ClaimsPrincipal user, ActorResolver actors, BusinessAnalysisService analysis, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            // Arguments are passed by position in a different order from the lambda parameters,
            // with branch and register before the dates and seller last. Reordering either list
            // can swap two Guid? filters without any compile error.
            return await analysis.SalesAnalysisAsync(actor, branchId, registerId, from, to, electronic, sellerId, ct);
        });

        api.MapGet("reports/analysis/purchases", async (DateOnly from, DateOnly to, bool? electronic,
            ClaimsPrincipal user, ActorResolver actors, BusinessAnalysisService analysis, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            // The fourth argument is fixed to null, and this endpoint offers no query parameter
            // for it.
            return await analysis.PurchaseAnalysisAsync(actor, from, to, null, electronic, ct);
        });

        // Certificados de retención por proveedor: los proveedores con retenciones en
        // el periodo, el certificado en PDF y su envío por correo.
        api.MapGet("reports/retention-certificates", async (RetentionType kind, DateOnly from, DateOnly to,
            ClaimsPrincipal user, ActorResolver actors, RetentionCertificateService certificates, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            return await certificates.SuppliersAsync(actor, kind, from, to, ct);
        });
        // Because of the :guid constraint, a supplierId that is not a GUID matches no route
        // instead of failing at binding. The kind, from and to values come from the query string.
        api.MapGet("reports/retention-certificates/{supplierId:guid}/pdf", async (Guid supplierId,
            RetentionType kind, DateOnly from, DateOnly to, ClaimsPrincipal user, ActorResolver actors,
            RetentionCertificateService certificates, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            var (pdf, name) = await certificates.PdfAsync(actor, supplierId, kind, from, to, ct);
            // Passing a file name makes the response a download that carries that name in
            // Content-Disposition.
            return Results.File(pdf, "application/pdf", name);
        });
        api.MapPost("reports/retention-certificates/{supplierId:guid}/email", async (Guid supplierId,
            RetentionType kind, DateOnly from, DateOnly to, ClaimsPrincipal user, ActorResolver actors,
            RetentionCertificateService certificates, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            return await certificates.EmailAsync(actor, supplierId, kind, from, to, ct);
        });

        return app;
    }
}
