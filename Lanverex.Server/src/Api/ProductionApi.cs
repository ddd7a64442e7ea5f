/*
 * Maps production endpoints: a producibles listing for the caller's tenant and a POST that runs a
 * production through ProductionService, both under the "Pos" policy.
 */
using Lanverex.Application.Retail;
using Lanverex.Server.Auth;
using System.Security.Claims;

namespace Lanverex.Server.Api;

public static class ProductionApi
{
    public static RouteGroupBuilder MapProductionApi(this RouteGroupBuilder g)
    {
        g.MapGet("/producibles", async (ClaimsPrincipal user, ActorResolver actors, ProductionService svc, CancellationToken ct) =>
        {
            var (tenant, _) = await actors.ResolveAsync(user, ct);
            return await svc.ListProduciblesAsync(tenant, ct);
        }).RequireAuthorization("Pos");
        g.MapPost("/", async (ProductionRequest request, ClaimsPrincipal user, ActorResolver actors, ProductionService svc, OperationKeys operationKeys, CancellationToken ct) =>
        {
            var (tenant, self) = await actors.ResolveAsync(user, ct);
            // Unlike purchase creation, an unknown actor or missing tenant returns a 400 result
            // instead of throwing.
            if (self is null || tenant is not Guid t) return Results.BadRequest();
            // Runs through OperationKeys keyed by tenant, actor id and the Production scope. The
            // actor's branch overrides request.BranchId, and the result is sent back with a 200
            // status.
            var created = await operationKeys.RunAsync(tenant, self.Id, OperationScopes.Production, ct,
                _ => svc.ProduceAsync(t, request with { BranchId = self.BranchId ?? request.BranchId }, ct));
            return TypedResults.Ok(created);
        }).RequireAuthorization("Pos");
        return g;
    }
}
