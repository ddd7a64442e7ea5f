/*
 * Maps three GET report routes (profit, best sellers and inventory rotation) that bind query
 * values and pass them straight to ProductReportService along with the request's cancellation
 * token. Nothing is mapped unless HostManager.Role is Cajero or Gerente.
 */
using System.Security.Claims;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Server;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

internal static class ReportsEndpoints
{
    /// <summary>Los endpoints de reportes SÓLO se montan cuando el rol es Cajero o Gerente.</summary>
    private static bool IsReportable() => HostManager.Role is AppMode.Cajero or AppMode.Gerente;

    /// <summary>
    /// The role is read once, when this method runs, so a later role change neither adds nor
    /// removes these routes.
    /// </summary>
    public static void MapReportsEndpoints(this WebApplication app)
    {
        if (!IsReportable())
        {
            // The notice is deferred until the host has fully started, not written while routes
            // are being mapped.
            app.Lifetime.ApplicationStarted.Register(() => HostManager.LogLine("ReportsEndpoints: rol no reportable — se omiten todos los endpoints de reportes."));
            // Leaving early means the report paths match no route defined here.
            return;
        }

        // Rentabilidad / utilidad por periodo.
        app.MapGet("/api/v1/reports/profit", async (
            DateOnly from, DateOnly to,
            Guid? branchId, Guid? registerId, Guid? sellerId,
            ClaimsPrincipal u, ActorResolver a,
            ProductReportService s, CancellationToken ct) =>
            await s.GetProfitReportAsync(from, to, branchId, registerId, sellerId, ct));

        // Productos más vendidos en el periodo.
        app.MapGet("/api/v1/reports/best-sellers", async (
            DateOnly from, DateOnly to, int? top,
            Guid? branchId, Guid? registerId, Guid? sellerId,
            ClaimsPrincipal u, ActorResolver a,
            ProductReportService s, CancellationToken ct) =>
            await s.GetBestSellersAsync(from, to, top, branchId, registerId, sellerId, ct));

        // Rotación de inventario.
        app.MapGet("/api/v1/reports/inventory-rotation", async (
            int? days,
            ClaimsPrincipal u, ActorResolver a,
            ProductReportService s, CancellationToken ct) =>
            await s.GetInventoryRotationAsync(days, ct));
    }
}
