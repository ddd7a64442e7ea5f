using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Routing;
using Lanverex.Application;
using Lanverex.Contracts;
using Lanverex.Domain.Restaurant;
using Lanverex.Hardware;
using Lanverex.Infrastructure.Persistence;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Api;

/// <summary>
/// Puente de hardware en "api/v1/bridge": muestra las impresoras que
/// conoce el servidor (también las de las estaciones de cocina activas)
/// y les envía trabajos de impresión crudos.
/// </summary>
public static class HardwareBridgeEndpoints
{
    /// <summary>
    /// Listing devices needs settings.manage, while sending a job only needs the print permission.
    /// </summary>
    public static IEndpointRouteBuilder MapHardwareBridgeApi(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("api/v1/bridge").RequireAuthorization();

        g.MapGet("devices", async (ServerHardwareBridge bridge,
            LanverexDbContext db, CancellationToken ct) =>
        {
            // Kitchen station printers are read on every request, so station edits apply on the
            // next call. For example, stations (P1, no backup) and (P2, P3) give [P1, P2, P3]:
            // null printers are dropped and duplicates are kept.
            var extra = await NetworkPrintersAsync(db, ct);
            return bridge.GetDevices(extra);
        }).RequirePermission("settings.manage");

        g.MapPost("send", async (BridgeSendRequest r, ServerHardwareBridge bridge,
            LanverexDbContext db, ILogger<ServerHardwareBridge> logger,
                CancellationToken ct) =>
        {
            byte[] data;
            // Malformed base64 becomes a validation error instead of an unhandled exception.
            try { data = Convert.FromBase64String(r.DataBase64); }
            catch (FormatException)
            { throw new AppException(AppErrorKind.Validation, "bridge.data",
                "El trabajo de impresión llegó dañado."); }

            // An ArgumentException from the bridge is returned as a validation error with its own
            // message. The listed device failures become a conflict. Any other exception
            // propagates.
            try
            {
                var extra = await NetworkPrintersAsync(db, ct);
                await bridge.SendRawAsync(r.Target, data, extra, ct);
            }
            catch (ArgumentException ex)
            { throw new AppException(AppErrorKind.Validation,
                "bridge.target", ex.Message); }
            catch (Exception ex) when (ex is IOException
                or UnauthorizedAccessException or InvalidOperationException
                or System.ComponentModel.Win32Exception or TimeoutException)
            {
                //El tiquete no se puede imprimir: se avisa con un
                //mensaje legible, no con un error en rojo.
                logger.LogWarning("Puente de hardware: no se pudo enviar a {Target}: {Error}",
                    r.Target, ex.Message);
                throw AppException.Conflict("bridge.offline",
                    "La impresora del servidor no respondió. Revise que "
                    + "esté encendida y conectada.");
            }
            return Results.NoContent();
        }).RequirePermission(Access.Print);

        return app;
    }

    /// <summary>
    /// Las impresoras configuradas en las estaciones de cocina activas,
    /// la principal y la de respaldo.
    /// </summary>
    private static async Task<List<string>> NetworkPrintersAsync(
        LanverexDbContext db, CancellationToken ct) =>
        (await db.Set<KitchenStation>().AsNoTracking()
            .Where(s => s.IsActive)
            .Select(s => new { s.Printer, s.BackupPrinter })
            .ToListAsync(ct))
        .SelectMany(s => new[] { s.Printer, s.BackupPrinter }).OfType<string>()
        .ToList();
}
