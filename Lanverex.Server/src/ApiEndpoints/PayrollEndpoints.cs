/*
 * Maps two admin-only, tenant-scoped POST routes under /api/payroll, each taking a year and month
 * in the body. Both handlers read the current tenant, resolve the acting user's id from the claims
 * and pass company id, actor id, year and month to a service. The month route wraps the payroll
 * service result in a 200 response, while the electronic-docs route returns the built list
 * directly.
 */
using System.Security.Claims;
using Lanverex.Application.Admin;
using Lanverex.Application.Payroll;
using Lanverex.Contracts;
using Lanverex.Domain.Tenancy;
using Lanverex.Server.Auth;
using Lanverex.Server.Licensing;

namespace Lanverex.Server.ApiEndpoints;

/// <summary>Nómina mensual (pólizas), administración.</summary>
public static class PayrollEndpoints
{
    public static IEndpointRouteBuilder MapPayrollEndpoints(this IEndpointRouteBuilder routes)
    {
        RouteGroupBuilder g = routes.MapGroup("/api/payroll").RequireAuthorization(LanverexPolicies.Admin)
            .WithTenantScope();

        g.MapPost("/month", PayrollMonthAsync);
        g.MapPost("/electronic-docs", PayrollElectronicDocsAsync);

        return routes;
    }

    private static async Task<IResult> PayrollMonthAsync(
        PayrollMonthRequest r,
        ClaimsPrincipal u,
        ActorResolver a,
        PayrollService s,
        CancellationToken ct)
    {
        // The tenant context is dereferenced without a null check, so a request reaching here
        // needs one set; the actor id may be null and is passed on unchanged.
        TenantContext ctx = CurrentTenantContext.Get()!;
        (int? id, _) = await a.ResolveAsync(u, ct);
        PayrollMonthResultDto res = await s.ApplyMonthAsync(ctx.CompanyId, id, r.Year, r.Month, ct);
        return Results.Ok(res);
    }

    private static async Task<IReadOnlyList<PayrollElectronicDocDto>> PayrollElectronicDocsAsync(
        PayrollMonthRequest r,
        ClaimsPrincipal u,
        ActorResolver a,
        PayrollElectronicService s,
        CancellationToken ct)
    {
        TenantContext ctx = CurrentTenantContext.Get()!;
        (int? id, _) = await a.ResolveAsync(u, ct);
        IReadOnlyList<PayrollElectronicDocDto> docs = await s.BuildMonthAsync(ctx.CompanyId, id, r.Year, r.Month, ct);
        return docs;
    }
}
