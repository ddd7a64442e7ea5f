/*
 * Registers the payroll routes under /pay. Each handler turns the caller's claims into an actor
 * through ActorResolver, then passes the route id to PayrollElectronicService, along with body
 * fields where a route has them. Every route requires the payroll.write policy.
 */
using Microsoft.AspNetCore.Mvc;
using Lanverex.Application.Payroll;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class PayrollEndpoints
{
    public static IEndpointRouteBuilder MapPayrollEndpoints(this IEndpointRouteBuilder app)
    {
        // The group supplies only the /pay prefix and the Payroll tag; authorization is attached
        // to each route separately.
        var g = app.MapGroup("/pay").WithTags("Payroll");

        // The guid constraint makes a non-GUID id fail route matching, so it never reaches the
        // handler.
        g.MapPost("/{id:guid}/adjust", async (Guid id, PayrollAdjustRequest r,
                System.Security.Claims.ClaimsPrincipal u, ActorResolver a,
                PayrollElectronicService s, CancellationToken ct) =>
            {
                var doc = await s.IssueAsync(id, r.Amount, r.Comment, r.Tokens, a.From(u), ct);
                // The issued document is returned as-is and serialized as the response body.
                return doc;
            })
            .RequireAuthorization("payroll.write");

        g.MapPost("/{id:guid}/approve", async (Guid id,
                System.Security.Claims.ClaimsPrincipal u, ActorResolver a,
                PayrollElectronicService s, CancellationToken ct) =>
            {
                await s.ApproveAsync(id, a.From(u), ct);
                // Approval and rejection return 204 with no body.
                return Results.NoContent();
            })
            .RequireAuthorization("payroll.write");
        g.MapPost("/{id:guid}/reject", async (Guid id,
                System.Security.Claims.ClaimsPrincipal u, ActorResolver a,
                PayrollElectronicService s, CancellationToken ct) =>
            {
                await s.RejectAsync(id, a.From(u), ct);
                return Results.NoContent();
            })
            .RequireAuthorization("payroll.write");
        g.MapPost("/{id:guid}/revert", async (Guid id,
                PayrollAdjustRequest r,
                System.Security.Claims.ClaimsPrincipal u, ActorResolver a,
                PayrollElectronicService s, CancellationToken ct) =>
            {
                // Revert binds the same request shape as adjust: amount, comment and tokens.
                var doc = await s.RevertAsync(id, r.Amount, r.Comment, r.Tokens, a.From(u), ct);
                return doc;
            })
            .RequireAuthorization("payroll.write");

        return app;
    }
}
