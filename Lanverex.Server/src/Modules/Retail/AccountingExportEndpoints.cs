using Lanverex.Application.Retail;
using Lanverex.Client;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Modules.Retail;

/// <summary>
/// Endpoints para exportar cuentas contables para integracion con ERP.
/// </summary>
public static class AccountingExportEndpoints
{
    /// <summary>
    /// Registra las rutas de exportacion contable.
    /// </summary>
    /// <param name="app">Router principal.</param>
    /// <returns>El mismo router.</returns>
    public static IEndpointRouteBuilder MapAccountingExportModule(this IEndpointRouteBuilder app)
    {
        // This endpoint takes no query input, so every call makes the same export request.
        app.MapGet(LanverexEndpoints.AccountingAccounts, async (
            System.Security.Claims.ClaimsPrincipal user,
            ActorResolver actorResolver,
            AccountingExportService service,
            CancellationToken cancellationToken) =>
        {
            // The service receives no actor; the resolved id is discarded and only decides whether
            // the export runs.
            if (actorResolver.TryCurrentActorId(user, out _) == false)
            {
                return null;
            }

            return await service.ExportAsync(cancellationToken);
        });

        return app;
    }
}
