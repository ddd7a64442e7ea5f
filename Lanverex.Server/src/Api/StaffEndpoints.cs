/*
 * Maps the fraud-rule, fraud-alert, antifraud analytics and attendance routes. Most routes share
 * one authorized group whose handlers turn the caller's principal into an actor through
 * ActorResolver and pass it first to the service. The two punch routes are mapped on app instead,
 * so they carry no authorization requirement but use the "auth" rate-limit policy.
 */
using System.Net.Sockets;
using System.Security.Claims;
using Microsoft.AspNetCore.RateLimiting;
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Auth;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

/// <summary>Staff fraud monitoring and attendance endpoints under the authenticated /api/v1 base.</summary>
public static class StaffEndpoints
{
    /// <summary>
    /// Returns the same builder so the call can be chained with other Map calls.
    /// </summary>
    public static IEndpointRouteBuilder MapStaffApi(this IEndpointRouteBuilder app)
    {
        // Only routes added through group require authorization.
        var group = app.MapGroup("api/v1").RequireAuthorization();

        // Reading the fraud rules and, below, saving them take the resolved actor as the first
        // argument.
        group.MapGet("fraud/rules", async (ClaimsPrincipal user, ActorResolver actors, FraudService svc, CancellationToken ct) =>
            await svc.GetRulesAsync(await actors.ResolveAsync(user, ct), ct));
        // The FraudRulesDto comes from the request body.
        group.MapPut("fraud/rules", async (FraudRulesDto rules, ClaimsPrincipal user, ActorResolver actors, FraudService svc, CancellationToken ct) =>
            await svc.SaveRulesAsync(await actors.ResolveAsync(user, ct), rules, ct));
        // The from and to dates bind from the query string; an absent pending parameter is passed
        // to the service as false.
        group.MapGet("fraud/alerts", async (DateOnly from, DateOnly to, bool? pending, ClaimsPrincipal user, ActorResolver actors, FraudService svc, CancellationToken ct) =>
            await svc.ListAsync(await actors.ResolveAsync(user, ct), from, to, pending ?? false, ct));
        // The alert id must match the guid route constraint, otherwise the route does not match.
        group.MapPost("fraud/alerts/{id:guid}/review", async (Guid id, ReviewFraudAlertRequest req, ClaimsPrincipal user, ActorResolver actors, FraudService svc, CancellationToken ct) =>
            await svc.ReviewAsync(await actors.ResolveAsync(user, ct), id, req, ct));
        // This route takes no body; only the actor is passed.
        group.MapPost("fraud/check", async (ClaimsPrincipal user, ActorResolver actors, FraudService svc, CancellationToken ct) =>
            await svc.CheckNowAsync(await actors.ResolveAsync(user, ct), ct));
        // Antifraud operations analytics: options, paged audit rows and summary.
        group.MapGet("antifraud/options", async (ClaimsPrincipal user, ActorResolver actors, AntifraudService svc, CancellationToken ct) =>
            await svc.OptionsAsync(await actors.ResolveAsync(user, ct), ct));
        // Analytics queries use POST so the AntifraudQuery can travel in the body.
        group.MapPost("antifraud/query", async (AntifraudQuery query, ClaimsPrincipal user, ActorResolver actors, AntifraudService svc, CancellationToken ct) =>
            await svc.QueryAsync(await actors.ResolveAsync(user, ct), query, ct));
        // The summary takes the same query type as the paged rows.
        group.MapPost("antifraud/summary", async (AntifraudQuery query, ClaimsPrincipal user, ActorResolver actors, AntifraudService svc, CancellationToken ct) =>
            await svc.SummaryAsync(await actors.ResolveAsync(user, ct), query, ct));

        // Punches answer for kiosk employees, not desk operators — they are not account-authenticated.
        app.MapPost("api/v1/attendance/punch", (PunchRequest request, AttendanceService svc, CancellationToken ct) =>
            svc.PunchAsync(request, ct)).RequireRateLimiting("auth");
        // Fingerprint punch: the clock kiosk identifies the employee by fingerprint (public, like punch).
        app.MapPost("api/v1/attendance/punch-fingerprint", (FingerprintPunchRequest request, AttendanceService svc, CancellationToken ct) =>
            svc.PunchWithFingerprintAsync(request, ct)).RequireRateLimiting("auth");
        // The report range binds from the from and to query parameters.
        group.MapGet("attendance", async (DateOnly from, DateOnly to, ClaimsPrincipal user, ActorResolver actors, AttendanceService svc, CancellationToken ct) =>
            await svc.ReportAsync(await actors.ResolveAsync(user, ct), from, to, ct));
        // Closing a record combines the route id with the request body.
        group.MapPost("attendance/{id:guid}/close", async (Guid id, CloseAttendanceRequest req, ClaimsPrincipal user, ActorResolver actors, AttendanceService svc, CancellationToken ct) =>
            await svc.CloseAsync(await actors.ResolveAsync(user, ct), id, req, ct));

        // Returning app allows further route mapping to continue.
        return app;
    }
}
