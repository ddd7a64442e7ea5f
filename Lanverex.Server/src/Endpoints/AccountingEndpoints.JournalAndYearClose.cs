/*
 * Maps the authenticated accounting routes under /api/accounting: a filtered journal query,
 * reading and reopening the accounting lock, and closing a year. Each handler first resolves the
 * signed-in user into an actor through ActorResolver, then hands the work to
 * ChartOfAccountsService or YearCloseService. The read routes pass the actor's branch ids. The
 * write routes pass a user context and the actor.
 */
using System.Security.Claims;
using Lanverex.Application.Accounting;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

public static class AccountingEndpoints
{
    public static IEndpointRouteBuilder MapLanverexAccounting(this IEndpointRouteBuilder app)
    {
        // Authorization set on the group applies to all four routes below.
        var group = app.MapGroup("/api/accounting").RequireAuthorization();

        group.MapGet("/journal", async (
            DateOnly? from,
            DateOnly? to,
            string? voucher,
            string? account,
            string? thirdParty,
            Guid? branchId,
            ClaimsPrincipal user,
            ActorResolver actorResolver,
            ChartOfAccountsService service,
            CancellationToken ct) =>
        {
            var actor = await actorResolver.ResolveActorAsync(user, ct);
            // The requested branchId and the actor's BranchIds are both passed on, and the service
            // decides how the two are combined.
            return await service.JournalAsync(new JournalFilter(from, to, voucher, account, thirdParty, branchId), actor.BranchIds, ct);
        });

        group.MapGet("/lock", async (ClaimsPrincipal user, ActorResolver actorResolver, ChartOfAccountsService service, CancellationToken ct) =>
        {
            // The resolved actor is not used here, but it is still resolved before the lock is
            // read.
            await actorResolver.ResolveActorAsync(user, ct);
            return await service.GetAccountingLockAsync(ct);
        });

        group.MapPost("/lock/reopen", async (ReopenAccountingRequest request, ClaimsPrincipal user, ActorResolver actorResolver, ChartOfAccountsService service, CancellationToken ct) =>
        {
            var actor = await actorResolver.ResolveActorAsync(user, ct);
            return await service.ReopenAccountingAsync(request, actor.ToUserContext(), actor.Actor, ct);
        });

        group.MapPost("/close-year", async (YearCloseRequest request, ClaimsPrincipal user, ActorResolver actorResolver, YearCloseService service, CancellationToken ct) =>
        {
            var actor = await actorResolver.ResolveActorAsync(user, ct);
            return await service.CloseYearAsync(request, actor.ToUserContext(), actor.Actor, ct);
        });

        return app;
    }
}
