/*
 * Maps HTTP routes for payroll sheets in two groups: routes under a business id list and generate
 * sheets, and routes under a sheet id read, void and pay one sheet. Every handler resolves the
 * calling actor through ActorResolver before it calls PayrollService. Business routes resolve
 * against a scope built from the business id, while sheet routes resolve from the request's claims
 * principal. Only the business group is returned, so conventions the caller adds to the result do
 * not reach the sheet routes.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Lanverex.Application.Payroll;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Lanverex.Server.Errors;

namespace Lanverex.Server.Endpoints;

public static class PayrollEndpoints
{
    public static RouteGroupBuilder MapPayrollEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/business/{id:guid}/payroll");

        group.MapGet("/", async (
            Guid id,
            int? year,
            int? month,
            int? take,
            ActorResolver actors,
            PayrollService svc,
            CancellationToken ct) =>
        {
            // The resolved actor is discarded, but resolution for this business still runs before
            // any sheets are listed.
            var _ = await actors.ResolveAsync(RequestScope.For(id), ct);
            // Year and month default separately to the current UTC date, so a request with month=3
            // and no year lists March of the current UTC year.
            var y = year ?? DateTime.UtcNow.Year;
            var m = month ?? DateTime.UtcNow.Month;
            // A missing take becomes 20 and is clamped to 1..100, so take=0 becomes 1 and take=500
            // becomes 100.
            var t = Math.Clamp(take ?? 20, 1, 100);
            var sheets = await svc.ListSheetsAsync(id, y, m, t, ct);
            return Results.Ok(sheets);
        })
        .WithName("ListPayrollSheets")
        .WithSummary("List payroll-sheet summaries for a (year, month).")
        .RequireAuthorization(AuthPolicies.Authenticated);

        group.MapPost("/", async (
            Guid id,
            ActorResolver actors,
            PayrollService svc,
            CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(RequestScope.For(id), ct);
            // The resolved actor's UserId is passed as the user generating the sheet.
            var sheet = await svc.GenerateSheetAsync(id, actor.UserId, ct);
            return Results.Ok(sheet);
        })
        .WithName("GeneratePayrollSheet")
        .WithSummary("Generate a sheet for the current period, or refresh a draft whose period is still open.")
        .RequireAuthorization(AuthPolicies.BusinessStaff);

        var sheets = app.MapGroup("/api/payroll");

        sheets.MapGet("/{id:guid}", async (Guid id, ClaimsPrincipal user, ActorResolver actors, PayrollService svc, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            // The service's result is returned directly, with no exceptions mapped here.
            return await svc.GetSheetAsync(id, actor, ct);
        })
        .WithName("GetPayrollSheet")
        .WithSummary("Return the full detail for a persisted sheet.")
        .RequireAuthorization(AuthPolicies.Authenticated);

        sheets.MapPost("/{id:guid}/void", async (Guid id, VoidPayrollRequest req, ClaimsPrincipal user, ActorResolver actors, PayrollService svc, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            try
            {
                // A KeyNotFoundException becomes the payroll not-found problem and an
                // InvalidOperationException becomes a conflict carrying its message; any other
                // exception propagates.
                await svc.VoidSheetAsync(id, actor, req.Reason, ct);
                return Results.NoContent();
            }
            catch (KeyNotFoundException) { return Problems.NotFoundPayroll(); }
            catch (InvalidOperationException ex) { return Problems.Conflict(ex.Message); }
        })
        .WithName("VoidPayrollSheet")
        .WithSummary("Void a payroll sheet. Paid payments inside it must be voided first.")
        .RequireAuthorization(AuthPolicies.BusinessStaff);

        sheets.MapPost("/{id:guid}/pay", async (Guid id, PayPayrollRequest req, ClaimsPrincipal user, ActorResolver actors, PayrollService svc, CancellationToken ct) =>
        {
            var actor = await actors.ResolveAsync(user, ct);
            return await svc.PaySheetAsync(id, actor, req.Method, ct);
        })
        .WithName("PaySheet")
        .WithSummary("Pay every unpaid row and close the sheet. Idempotent — a partial success resumes.")
        .RequireAuthorization(AuthPolicies.BusinessStaff);

        return group;
    }
}
