/*
 * Registers authenticated HTTP routes under /api/accounting for ledger accounts, the journal, the
 * accounting lock, reopening, year close and a live dashboard. Each handler first turns the
 * caller's claims principal into an actor through ActorResolver, then passes that actor and its
 * inputs to a service and returns the service's result. A group-wide filter turns three exception
 * types thrown by any handler into JSON error responses.
 */
using Lanverex.Application.Accounting;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

internal static class AccountingEndpoints
{
    public static IEndpointRouteBuilder MapAccountingEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/accounting")
            .WithTags("accounting")
            .RequireAuthorization()
            .AddEndpointFilter(async (ctx, next) =>
            {
                // InvalidOperationException becomes 409, AppException uses its own status and
                // code, DomainException becomes 400; any other exception escapes the filter
                // unchanged.
                try { return await next(ctx); }
                catch (InvalidOperationException ioe) { return Results.Conflict(new { error = ioe.Message }); }
                catch (AppException ae) { return Results.Json(new { error = ae.Message, code = ae.Code }, statusCode: (int)ae.Status); }
                catch (DomainException de) { return Results.BadRequest(new { error = de.Message, code = de.Code }); }
            });

        g.MapPut("/ledger/{code}", async (string code, UpdateLedgerAccountRequest r,
            System.Security.Claims.ClaimsPrincipal u, ActorResolver a, ChartOfAccountsService s, CancellationToken ct) =>
        {
            // The resolved actor is the first argument of every service call, so each handler
            // resolves it before doing any other work.
            var h = await a.ResolveAsync(u, ct);
            return await s.UpdateAccountAsync(h, code, r, ct);
        });

        g.MapGet("/journal", async (DateOnly? fr, DateOnly? to, string? type, string? status, string? code,
            Guid? ledgerId, System.Security.Claims.ClaimsPrincipal u, ActorResolver a,
            ChartOfAccountsService s, CancellationToken ct) =>
        {
            var h = await a.ResolveAsync(u, ct);
            // The start date becomes midnight UTC, so entries from the whole first day are
            // included.
            DateTimeOffset? f = fr.HasValue ? new DateTimeOffset(fr.Value.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc), TimeSpan.Zero) : null;
            // The end date uses TimeOnly.MaxValue (23:59:59.9999999 UTC), so the end day is
            // included in full rather than cut off at its midnight.
            DateTimeOffset? t = to.HasValue ? new DateTimeOffset(to.Value.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc), TimeSpan.Zero) : null;
            // A missing or unparsable type or status becomes null instead of an error response;
            // TryParse also accepts numeric strings and is case-sensitive here.
            JournalEntryType? et = Enum.TryParse<JournalEntryType>(type, out var tp) ? tp : null;
            JournalEntryStatus? es = Enum.TryParse<JournalEntryStatus>(status, out var sp) ? sp : null;
            return await s.GetJournalAsync(h, f, t, et, es, code, ledgerId, ct);
        });

        // Although this is a GET, the service call may create the lock when none exists.
        g.MapGet("/lock", async (System.Security.Claims.ClaimsPrincipal u, ActorResolver a,
            ChartOfAccountsService s, CancellationToken ct) =>
        {
            var h = await a.ResolveAsync(u, ct);
            return await s.GetOrCreateLockAsync(h, ct);
        });

        g.MapPost("/reopen", async (ReopenAccountingRequest body, System.Security.Claims.ClaimsPrincipal u, ActorResolver a,
            ChartOfAccountsService s, CancellationToken ct) =>
        {
            var h = await a.ResolveAsync(u, ct);
            return await s.ReopenAsync(h, body, ct);
        });

        // The int route constraint means a non-numeric year never reaches this handler.
        g.MapGet("/year-close/{year:int}", async (int year, System.Security.Claims.ClaimsPrincipal u, ActorResolver a,
            YearCloseService s, CancellationToken ct) =>
        {
            var h = await a.ResolveAsync(u, ct);
            return await s.ExecuteAsync(h, year, ct);
        });

        g.MapPost("/year-close", async (YearCloseRequest b, System.Security.Claims.ClaimsPrincipal u, ActorResolver a,
            YearCloseService s, CancellationToken ct) =>
        {
            var h = await a.ResolveAsync(u, ct);
            return await s.ExecuteAsync(h, b, ct);
        });

        g.MapGet("/reports/live-dashboard", async (Guid? storeId, Guid? branchId, Guid? deviceId,
            System.Security.Claims.ClaimsPrincipal u, ActorResolver a, ReportService s, CancellationToken ct) =>
        {
            var h = await a.ResolveAsync(u, ct);
            return await s.GetLiveDashboardAsync(h, storeId, branchId, deviceId, ct);
        });

        // Returning the builder allows further mapping calls to be chained.
        return app;
    }
}
