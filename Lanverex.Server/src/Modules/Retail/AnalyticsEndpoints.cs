/*
 * Registers a GET route for sales and tax analysis that hands the date range and optional filters
 * straight to BusinessAnalysisService, but only once the caller resolves to an actor.
 */
using Lanverex.Application.Reporting.Business;
using Lanverex.Client;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Modules.Retail;

/// <summary>
/// Endpoints de analitica ejecutiva.
/// </summary>
public static class AnalyticsEndpoints
{
    /// <summary>
    /// Obtiene analisis de ventas e impuestos.
    /// </summary>
    /// <param name="app">Aplicacion.</param>
    /// <returns>Rutas mapeadas.</returns>
    public static IEndpointRouteBuilder MapAnalyticsModule(this IEndpointRouteBuilder app)
    {
        // The from and to dates are required, while the branch, register, seller and electronic
        // filters are nullable and are passed on unchanged.
        app.MapGet(LanverexEndpoints.SalesAnalysis, async (
            DateOnly from,
            DateOnly to,
            Guid? branchId,
            Guid? registerId,
            Guid? sellerId,
            bool? electronic,
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actorResolver,
            BusinessAnalysisService service,
            CancellationToken ct) =>
        {
            // The resolved actor id is discarded, so only whether resolution succeeds decides if
            // the service runs.
            if (actorResolver.TryCurrentActorId(user, out _) == false)
            {
                return null;
            }

            return await service.SalesAnalysisAsync(from, to, branchId, registerId, sellerId, electronic, ct);
        });

        return app;
    }
}
