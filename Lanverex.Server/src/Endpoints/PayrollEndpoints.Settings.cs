/*
 * Maps the payroll settings API under /api/payroll, where reading and saving settings both require
 * the Admin role. The PUT route hands the caller's display name from ActorResolver to
 * PayrollService.SaveSettingsAsync and returns the service result as 200 OK.
 */
using Lanverex.Application.Payroll;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Lanverex.Server.Security;

namespace Lanverex.Server.Endpoints;

public static class PayrollEndpoints
{
    public static IEndpointRouteBuilder MapPayrollEndpoints(this IEndpointRouteBuilder routes)
    {
        var admin = routes.MapGroup("/api/payroll")
            .RequireAuthorization(policy => policy.RequireRole(AppRoles.Admin));
        var report = routes.MapGroup("/api/payroll")
            .RequireAuthorization(policy => policy.RequireRole(AppRoles.Supervisor, AppRoles.Admin));

        admin.MapGet("/settings", static async (
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors,
            PayrollService service,
            CancellationToken ct) =>
        {
            _ = actors.DisplayName(user);
            return await service.GetSettingsAsync(ct);
        });

        // The request body binds to PayrollSettingsDto, and the service result is wrapped in
        // Results.Ok.
        admin.MapPut("/settings", static async (
            PayrollSettingsDto request,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actors,
            PayrollService service,
            CancellationToken ct) => Results.Ok(
            await service.SaveSettingsAsync(request, actors.DisplayName(user), ct)));

        return routes;
    }
}
