/*
 * Registers two GET routes backed by BusinessReportService: one returns a report chosen by key,
 * and the other returns the report filter options. Each returns null without calling the service
 * when the caller does not resolve to an actor.
 */
using Lanverex.Application.Reporting.Business;
using Lanverex.Client;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Modules.Retail;

/// <summary>
/// Endpoints de reporteria avanzada.
/// </summary>
public static class ReportEndpoints
{
    /// <summary>
    /// Resuelve un reporte avanzado por clave.
    /// </summary>
    /// <param name="app">Aplicacion.</param>
    /// <returns>Rutas mapeadas.</returns>
    public static IEndpointRouteBuilder MapReportModule(this IEndpointRouteBuilder app)
    {
        // AsParameters binds each ReportQuery property as its own request parameter rather than
        // reading a body.
        app.MapGet(LanverexEndpoints.Report, async (
            string key,
            [AsParameters] ReportQuery query,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actorResolver,
            BusinessReportService service,
            CancellationToken cancellationToken) =>
        {
            if (actorResolver.TryCurrentActorId(user, out _) == false)
            {
                return null;
            }

            return await service.GetAsync(key, query, cancellationToken);
        });

        app.MapGet(LanverexEndpoints.ReportFilters, async (
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actorResolver,
            BusinessReportService service,
            CancellationToken cancellationToken) =>
        {
            // This route takes no input besides the caller, so the actor check is its only gate.
            if (actorResolver.TryCurrentActorId(user, out _) == false)
            {
                return null;
            }

            return await service.FilterOptionsAsync(cancellationToken);
        });

        return app;
    }
}
