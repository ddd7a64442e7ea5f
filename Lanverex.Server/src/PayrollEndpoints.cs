/*
 * Maps the payroll REST routes for calculation settings, fiscal years with their amounts, and
 * Social Security entities. Each handler first awaits AuthHelper.RequireAuthenticatedAsync with
 * the user and actor resolver, then makes exactly one PayrollService call and returns its result.
 * The GET routes accept Admin or Usuario, while both PUT routes accept only Admin, and that role
 * policy is evaluated before the handler body runs.
 */
using System.Security.Claims;
using Lanverex.Application.Payroll;
using Lanverex.Contracts;
using Lanverex.Domain.Security;
using Lanverex.Server.Auth;

namespace Lanverex.Server;

/// <summary>API REST del módulo de Nóminas (configuración de cálculo).</summary>
public static class PayrollEndpoints
{
    /// <summary>
    /// Registers five routes in total: three GETs and two PUTs.
    /// </summary>
    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/api/payroll/settings",
            async (ClaimsPrincipal user, ActorResolver actors, PayrollService payroll, CancellationToken ct) =>
            {
                // The role check has already passed here, so this helper call is a second check
                // inside the handler, awaited before any data is read.
                await AuthHelper.RequireAuthenticatedAsync(user, actors, ct);
                return await payroll.GetSettingsAsync(ct);
            })
            .RequireAuthorization(p => p.RequireRole(AppRoles.Admin, AppRoles.Usuario))
            .Produces<PayrollSettingsDto>(200);

        // The body is passed unchanged to SaveSettingsAsync, and the response is the DTO the
        // service returns, not the request.
        app.MapPut("/api/payroll/settings",
            async (PayrollSettingsDto request, ClaimsPrincipal user, ActorResolver actors, PayrollService payroll, CancellationToken ct) =>
            {
                await AuthHelper.RequireAuthenticatedAsync(user, actors, ct);
                return await payroll.SaveSettingsAsync(request, ct);
            })
            .RequireAuthorization(p => p.RequireRole(AppRoles.Admin))
            .Produces<PayrollSettingsDto>(200);

        // Ejercicios fiscales + cuantías (grilla Cuantías y referencia).
        app.MapGet("/api/payroll/years",
            async (ClaimsPrincipal user, ActorResolver actors, PayrollService payroll, CancellationToken ct) =>
            {
                await AuthHelper.RequireAuthenticatedAsync(user, actors, ct);
                return await payroll.GetYearsAsync(ct);
            })
            .RequireAuthorization(p => p.RequireRole(AppRoles.Admin, AppRoles.Usuario))
            .Produces<IReadOnlyList<PayrollYearDto>>(200);

        // Saves one year per request, whereas the GET above returns the whole list.
        app.MapPut("/api/payroll/years",
            async (PayrollYearDto request, ClaimsPrincipal user, ActorResolver actors, PayrollService payroll, CancellationToken ct) =>
            {
                await AuthHelper.RequireAuthenticatedAsync(user, actors, ct);
                return await payroll.SaveYearAsync(request, ct);
            })
            .RequireAuthorization(p => p.RequireRole(AppRoles.Admin))
            .Produces<PayrollYearDto>(200);

        // Entidades de la Seguridad Social (CCC) con su tipo de IVA.
        app.MapGet("/api/payroll/social-security",
            async (ClaimsPrincipal user, ActorResolver actors, PayrollService payroll, CancellationToken ct) =>
            {
                await AuthHelper.RequireAuthenticatedAsync(user, actors, ct);
                return await payroll.GetSocialSecurityAsync(ct);
            })
            .RequireAuthorization(p => p.RequireRole(AppRoles.Admin, AppRoles.Usuario))
            .Produces<IReadOnlyList<SocialSecurityEntityDto>>(200);
    }
}
