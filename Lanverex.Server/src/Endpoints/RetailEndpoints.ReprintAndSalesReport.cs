/*
 * Registers two GET routes: one returns a sale's print document after an operator reprint
 * authorization is verified, and one returns a sales report over a date range. Each handler
 * resolves an actor from the caller's claims and passes it to the application service that does
 * the work. The reprint handler runs integrator scope checks on the caller before reaching the
 * print service. The method returns the same app so route registration can be chained.
 */
using System.Security.Claims;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class RetailEndpoints
{
    public static WebApplication MapRetailEndpoints(this WebApplication? app)
    {
        if (app is null)
            return null!;

        // Reprint (or re-issue) the print document for a sale. The desktop passes the
        // authorization id it obtained; the server verifies that authorization before
        // returning the document.
        app.MapGet("/api/v1/sales/{id:guid}/reprint-document", async (
                Guid id,
                bool? drawer,
                Guid? authorizationId,
                ClaimsPrincipal u,
                ActorResolver a,
                Application.Retail.PosService pos,
                Application.Retail.PrintService s,
                CancellationToken ct) =>
            {
                var actor = a.Resolve<Application.Retail.PosService>(u);
                // Runs before the print service is called, so the sale id is checked against the
                // caller's integrator scope before any document is built.
                Application.Security.IntegratorScope.EnsureResourceAccessible(u, id);
                // A second caller-level check; it follows the per-resource check and precedes the
                // reprint.
                Application.Security.IntegratorScope.AssertEmployeeIntegratorAccess(u);
                // `drawer` asks the print service to open the cash drawer on a THERMAL register;
                // a DIGITAL register gets `drawer = false`.
                return await s.ReprintSaleDocument(id, drawer ?? false, authorizationId, actor, ct);
            })
            .WithName("ReprintSaleDocument")
            .WithSummary("Verifies an operator reprint authorization and returns the sale's print document.")
            .WithDescription("Reprint and re-issue are the same legal action: the original document plus a dated 2402-C marker. `drawer` opens the cash drawer on a THERMAL register (a DIGITAL register gets false); `authorizationId` must name an unexpired, unused authorization issued for this sale.")
            .Produces<PrintDocumentDto>();

        // Sales over a date range, optionally grouped and filtered by branch, register and seller.
        app.MapGet("/api/v1/reports/sales", async (DateOnly from, DateOnly to, SalesGrouping? grouping, Guid? branchId, Guid? registerId, Guid? sellerId, ClaimsPrincipal u, ActorResolver a, Application.Retail.ReportService s, CancellationToken ct) =>
            {
                // The resolved actor is passed on so the report service can act on the caller's
                // behalf.
                var actor = a.Resolve<Application.Retail.ReportService>(u);
                // `from` and `to` are non-nullable and so must be bound from the query, while
                // absent optional filters and grouping reach the service as null.
                return await s.Get(from, to, grouping, branchId, registerId, sellerId, actor, ct);
            })
            .Produces<SalesReportDto>();

        // Returned so further mapping calls can chain on the same app.
        return app;
    }
}
