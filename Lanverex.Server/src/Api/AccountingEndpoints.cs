/*
 * Registers the HTTP endpoints for accounting, live reports, offline register sync, demo data,
 * production and treasury under an authenticated api/v1 group. Each handler turns the caller's
 * claims into an actor through ActorResolver and passes that actor, with the request's
 * cancellation token, to an application service that does the work. The handlers themselves only
 * bind query, route and body values. Routes mapped on the nested whole group first pass a filter
 * that calls SiteScope.RequireWholeBusinessAsync. Treasury writes are routed through
 * OperationKeys.RunOnceAsync using the request's operation key.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Lanverex.Application.Accounting;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Lanverex.Server.Licensing;

namespace Lanverex.Server.Api;

// The ledger workbench, the accounting lock and year close, and the treasury documents, plus
// live dashboards, offline register sync, demo data and production.
public static class AccountingEndpoints
{
    /// <summary>
    /// Returns the original builder rather than either group, so the caller keeps chaining on the
    /// app itself.
    /// </summary>
    public static IEndpointRouteBuilder MapAccountingApi(this IEndpointRouteBuilder app)
    {
        // Authorization set here covers every route below, including those on the nested group.
        var api = app.MapGroup("api/v1").RequireAuthorization();

        // An empty prefix keeps the same api/v1 paths, but the filter applies only to routes
        // mapped on whole. Routes mapped directly on api skip it.
        var whole = api.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        {
            var http = ctx.HttpContext;
            // The filter resolves the actor on its own, and the handler resolves it again, so
            // guarded requests resolve the caller twice.
            var actor = await http.RequestServices.GetRequiredService<ActorResolver>().ResolveAsync(http.User, http.RequestAborted);
            // The handler is reached only after this check completes. If it throws, next is never
            // called and no service runs.
            await http.RequestServices.GetRequiredService<SiteScope>().RequireWholeBusinessAsync(actor, "La contabilidad", http.RequestAborted);
            return await next(ctx);
        });

        // Reading and saving the account settings sits on api, so it has no whole-business check,
        // unlike preview and export below.
        api.MapGet("accounting/accounts", async (ClaimsPrincipal u, ActorResolver a, AccountingExportService s, CancellationToken ct) => await s.GetAccountsAsync(await a.ResolveAsync(u, ct), ct));
        api.MapPut("accounting/accounts", async (AccountingAccountsDto r, ClaimsPrincipal u, ActorResolver a, AccountingExportService s, CancellationToken ct) => await s.SaveAccountsAsync(await a.ResolveAsync(u, ct), r, ct));
        // from and to are non-nullable, so a request missing either fails binding before the
        // service is called. electronic stays null when absent and is passed through unchanged.
        whole.MapGet("accounting/preview", async (DateOnly from, DateOnly to, bool? electronic, ClaimsPrincipal u, ActorResolver a, AccountingExportService s, CancellationToken ct) => await s.PreviewAsync(await a.ResolveAsync(u, ct), from, to, ct, electronic));

        whole.MapGet("accounting/export", async (DateOnly from, DateOnly to, bool? electronic, ClaimsPrincipal u, ActorResolver a, AccountingExportService s, CancellationToken ct) =>
        {
            // The service supplies both the bytes and the download name. Results.File sends them
            // as an .xlsx attachment under that name.
            var (content, name) = await s.ExportAsync(await a.ResolveAsync(u, ct), from, to, electronic, ct);
            return Results.File(content,
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                name);
        });

        // ---- Standard ledger ----
        api.MapGet("accounting/chart", async (ClaimsPrincipal u, ActorResolver a, ChartOfAccountsService s, CancellationToken ct) => await s.ListAsync(await a.ResolveAsync(u, ct), ct));
        // Creating and updating chart accounts is not behind the whole-business filter.
        api.MapPost("accounting/chart", async (CreateLedgerAccountRequest r, ClaimsPrincipal u, ActorResolver a, ChartOfAccountsService s, CancellationToken ct) => await s.CreateAsync(await a.ResolveAsync(u, ct), r, ct));
        // The account code comes from the route, while the new values come from the body.
        api.MapPut("accounting/chart/{code}", async (string code, UpdateLedgerAccountRequest r, ClaimsPrincipal u, ActorResolver a, ChartOfAccountsService s, CancellationToken ct) => await s.UpdateAsync(await a.ResolveAsync(u, ct), code, r, ct));
        // Every filter is optional and passed as null when omitted. The token sits before
        // thirdParty and branchId in the service's parameter order.
        api.MapGet("accounting/entries", async (DateOnly? from, DateOnly? to, string? voucher, string? account, string? thirdParty, Guid? branchId, ClaimsPrincipal u, ActorResolver a, ChartOfAccountsService s, CancellationToken ct) => await s.EntriesAsync(await a.ResolveAsync(u, ct), from, to, voucher, account, ct, thirdParty, branchId));

        // ---- Accounting lock and year close ----
        api.MapGet("accounting/lock", async (ClaimsPrincipal u, ActorResolver a, ChartOfAccountsService s, CancellationToken ct) => await s.LockAsync(await a.ResolveAsync(u, ct), ct));
        // Reading the lock state is open to any authorized caller, but reopening it goes through
        // the whole-business filter.
        whole.MapPost("accounting/lock/reopen", async (ReopenAccountingRequest r, ClaimsPrincipal u, ActorResolver a, ChartOfAccountsService s, CancellationToken ct) => await s.ReopenAsync(await a.ResolveAsync(u, ct), r, ct));
        // The :int constraint means a non-numeric year does not match this route at all.
        whole.MapGet("accounting/year-close/{year:int}", async (int year, ClaimsPrincipal u, ActorResolver a, YearCloseService s, CancellationToken ct) => await s.GetAsync(await a.ResolveAsync(u, ct), year, ct));
        // Close and reverse share YearCloseRequest, and only its Year is forwarded.
        whole.MapPost("accounting/year-close", async (YearCloseRequest r, ClaimsPrincipal u, ActorResolver a, YearCloseService s, CancellationToken ct) => await s.CloseAsync(await a.ResolveAsync(u, ct), r.Year, ct));
        whole.MapPost("accounting/year-close/reverse", async (YearCloseRequest r, ClaimsPrincipal u, ActorResolver a, YearCloseService s, CancellationToken ct) => await s.ReverseAsync(await a.ResolveAsync(u, ct), r.Year, ct));

        // Retail dashboards, read-only.
        api.MapGet("reports/live", async (Guid? branchId, Guid? registerId, Guid? sellerId, ClaimsPrincipal u, ActorResolver a, ReportService s, CancellationToken ct) => await s.LiveAsync(await a.ResolveAsync(u, ct), ct, new SalesScope(branchId, registerId, sellerId)));
        // Takes no filters, unlike reports/live, which wraps branch, register and seller into a
        // SalesScope where each may be null.
        api.MapGet("reports/chain", async (ClaimsPrincipal u, ActorResolver a, ReportService s, CancellationToken ct) => await s.ChainAsync(await a.ResolveAsync(u, ct), ct));

        // newBlock == true maps an absent value to false. RequireSellingLicense adds a licensing
        // requirement on top of authorization.
        api.MapGet("pos/offline/snapshot", async (Guid registerId, bool? newBlock, ClaimsPrincipal u, ActorResolver a, OfflineSalesService s, CancellationToken ct) =>
            await s.SnapshotAsync(await a.ResolveAsync(u, ct), registerId, newBlock == true, ct)).RequireSellingLicense();
        api.MapPost("pos/offline/sales", async (OfflineUploadRequest r, ClaimsPrincipal u, ActorResolver a, OfflineSalesService s, CancellationToken ct) =>
            await s.UploadAsync(await a.ResolveAsync(u, ct), r, ct)).RequireSellingLicense();
        // Uploading audit records is not license-gated, while snapshot, sales upload and import
        // are.
        api.MapPost("pos/offline/audit", async (OfflineAuditUploadRequest r, ClaimsPrincipal u, ActorResolver a, OfflineSalesService s, CancellationToken ct) =>
            await s.UploadAuditAsync(await a.ResolveAsync(u, ct), r, ct));
        // Import is license-gated like snapshot and sales upload.
        api.MapPost("pos/offline/import", async (OfflineImportRequest r, ClaimsPrincipal u, ActorResolver a, OfflineSalesService s, CancellationToken ct) =>
            await s.ImportAsync(await a.ResolveAsync(u, ct), r, ct)).RequireSellingLicense();
        // Held sales, plus the cashier's retry/resolve actions.
        api.MapGet("pos/offline/held", async (bool? includeResolved, ClaimsPrincipal u, ActorResolver a, OfflineSalesService s, CancellationToken ct) =>
            await s.HeldAsync(await a.ResolveAsync(u, ct), includeResolved == true, ct));
        // Retrying a held sale needs the selling license, but resolving one does not.
        api.MapPost("pos/offline/held/{id:guid}/retry", async (Guid id, ClaimsPrincipal u, ActorResolver a, OfflineSalesService s, CancellationToken ct) =>
            await s.RetryHeldAsync(await a.ResolveAsync(u, ct), id, ct)).RequireSellingLicense();
        // The held record's id comes from the route, and the resolution details come from the
        // body.
        api.MapPost("pos/offline/held/{id:guid}/resolve", async (Guid id, ResolveOfflineHeldRequest r, ClaimsPrincipal u, ActorResolver a, OfflineSalesService s, CancellationToken ct) =>
            await s.ResolveHeldAsync(await a.ResolveAsync(u, ct), id, r, ct));

        // The same path serves status, load and removal, chosen by HTTP verb.
        api.MapGet("demo-data", async (ClaimsPrincipal u, ActorResolver a, DemoDataService s, CancellationToken ct) => await s.StatusAsync(await a.ResolveAsync(u, ct), ct));
        api.MapPost("demo-data", async (ClaimsPrincipal u, ActorResolver a, DemoDataService s, CancellationToken ct) => await s.LoadAsync(await a.ResolveAsync(u, ct), ct));
        api.MapDelete("demo-data", async (ClaimsPrincipal u, ActorResolver a, DemoDataService s, CancellationToken ct) => await s.RemoveAsync(await a.ResolveAsync(u, ct), ct));

        // Lists what can be produced before a preview or production run.
        api.MapGet("production/producibles", async (ClaimsPrincipal u, ActorResolver a, ProductionService s, CancellationToken ct) => await s.ProduciblesAsync(await a.ResolveAsync(u, ct), ct));
        // Preview and the production post below take the same ProduceRequest, so a client can
        // check a run before committing it.
        api.MapPost("production/preview", async (ProduceRequest r, ClaimsPrincipal u, ActorResolver a, ProductionService s, CancellationToken ct) => await s.PreviewAsync(await a.ResolveAsync(u, ct), r, ct));
        api.MapPost("production", async (ProduceRequest r, ClaimsPrincipal u, ActorResolver a, ProductionService s, CancellationToken ct) => await s.ProduceAsync(await a.ResolveAsync(u, ct), r, ct));
        // Both dates are required query values here, unlike treasury's optional range.
        api.MapGet("production", async (DateOnly from, DateOnly to, ClaimsPrincipal u, ActorResolver a, ProductionService s, CancellationToken ct) => await s.ListAsync(await a.ResolveAsync(u, ct), from, to, ct));
        // Liability payments / retentions / card settlements. Keyed idempotent like the
        // other v1 writes.
        whole.MapGet("treasury", async (DateOnly? from, DateOnly? to, ClaimsPrincipal u, ActorResolver a, TreasuryService s, CancellationToken ct) => await s.GetDocumentsAsync(await a.ResolveAsync(u, ct), from, to, ct));
        whole.MapGet("treasury/liabilities", async (ClaimsPrincipal u, ActorResolver a, TreasuryService s, CancellationToken ct) => await s.GetLiabilityBalancesAsync(await a.ResolveAsync(u, ct), ct));
        // The actor is resolved once and captured by the closure, so the key check and the service
        // call see the same actor.
        whole.MapPost("treasury/payments", async (LiabilityPaymentRequest r, ClaimsPrincipal u, ActorResolver a, TreasuryService s, OperationKeys k, CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct);
            // All three treasury writes use the Treasury operation kind. d => d.Id hands
            // RunOnceAsync the id of the document the service returns.
            return await k.RunOnceAsync(r.OperationKey, Lanverex.Domain.Common.OperationKind.Treasury, actor,
                () => s.PayLiabilitiesAsync(actor, r, ct), d => d.Id, ct);
        });
        // Follows the same keyed pattern as payments, with the retention service call.
        whole.MapPost("treasury/retentions", async (RetentionSufferedRequest r, ClaimsPrincipal u, ActorResolver a, TreasuryService s, OperationKeys k, CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct);
            return await k.RunOnceAsync(r.OperationKey, Lanverex.Domain.Common.OperationKind.Treasury, actor,
                () => s.RegisterRetentionSufferedAsync(actor, r, ct), d => d.Id, ct);
        });
        // Follows the same keyed pattern as payments, with the card settlement service call.
        whole.MapPost("treasury/card-settlements", async (CardSettlementRequest r, ClaimsPrincipal u, ActorResolver a, TreasuryService s, OperationKeys k, CancellationToken ct) =>
        {
            var actor = await a.ResolveAsync(u, ct);
            return await k.RunOnceAsync(r.OperationKey, Lanverex.Domain.Common.OperationKind.Treasury, actor,
                () => s.RegisterCardSettlementAsync(actor, r, ct), d => d.Id, ct);
        });
        // Voiding takes the document id from the route and is not wrapped in OperationKeys.
        whole.MapPost("treasury/{id:guid}/void", async (Guid id, VoidTreasuryRequest r, ClaimsPrincipal u, ActorResolver a, TreasuryService s, CancellationToken ct) => await s.VoidAsync(await a.ResolveAsync(u, ct), id, r, ct));

        // Returns the builder passed in so registration can continue on it.
        return app;
    }

    /// <summary>
    /// Forwards straight to ActorResolver.ResolveAsync with the same principal and token.
    /// </summary>
    internal static Task<Lanverex.Application.Actor> ResolveActorAsync(ClaimsPrincipal user, ActorResolver actors, CancellationToken ct)
        => actors.ResolveAsync(user, ct);
}
