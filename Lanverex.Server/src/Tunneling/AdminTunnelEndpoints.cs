/*
 * Maps the admin routes used by kiosk stations: system version, on-demand backup, receipt-printer
 * config read, apply and test, the permission list and tenant info. A second method maps the kiosk
 * session status and the config-badge reset. Most handlers only forward to SystemVersionService,
 * BackupService or AdminService. Actors reach the service through ActorContext.FromPrincipal with
 * the ActorResolver result, or, for tenant-info, through TryResolveKioskActor. The two mapping
 * methods are independent, and each must be called to register its own routes.
 */
using Lanverex.Application.Admin;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Tunneling;

/// <summary>
/// Endpoints administrativos que consumen las estaciones por el túnel HTTP/WS.
/// Resilientes como el resto: <c>AdminService</c> requiere BD para la escritura y colapsa
/// los reads al vacío sin ella; la app del kiosko al reconectar por el túnel aplica el
/// conjunto completo de escrituras offline encoladas al reanudarse la sincronización por
/// RabbitMQ. La recuperación de servidor no requiere reiniciar la estación.
/// </summary>
public static class AdminTunnelEndpoints
{
    /// <summary>
    /// Permissions are served synchronously with no cancellation token. Tenant-info may hand
    /// GetTenantInfoAsync a null actor when the caller is not an authenticated ERP-suite user.
    /// </summary>
    public static IEndpointRouteBuilder MapAdminTunnelEndpoints(this IEndpointRouteBuilder routes)
    {
        // The version route returns the service task directly instead of wrapping it in
        // TypedResults.Ok, so the response follows whatever GetAsync produces.
        routes.MapGet("/api/admin/system-version", static (SystemVersionService service, CancellationToken ct) =>
            service.GetAsync(ct));

        // POST /api/admin/backup-now — guarda el respaldo local diario bajo demanda
        // (lanverex_bkp_...). API-key auth (estaciones).
        routes.MapPost("/api/admin/backup-now", static async (BackupService backups, CancellationToken ct) =>
            TypedResults.Ok(await backups.BackupNowAsync(ct)));

        // GET /api/admin/receipt-printer/config — config persistida + si el runtime tiene
        // una impresora efectiva (DI o raw) y su origen.
        routes.MapGet("/api/admin/receipt-printer/config", static async (AdminService admin, CancellationToken ct) =>
            TypedResults.Ok(await admin.GetReceiptPrinterConfigStatusAsync(ct)));

        // PUT /api/admin/receipt-printer/config — persiste la config y recablea el
        // runtime. Respuesta idéntica a la de GET para que la UI re-soporte el
        // estado al instante (payload NUNCA trae endpoints/secrets — read-side).
        routes.MapPut("/api/admin/receipt-printer/config", static async (
            ReceiptPrinterConfigRequest request, AdminService admin, CancellationToken ct) =>
            TypedResults.Ok(await admin.ApplyReceiptPrinterConfigAsync(request, ct)));

        // POST /api/admin/receipt-printer/config/test — valida SIN persistir y sin
        // tocar el runtime. On-demand; replica las claves listener/timeoutMs del
        // tester de reportes.
        routes.MapPost("/api/admin/receipt-printer/config/test", static async (
            ReceiptPrinterConfigRequest request, AdminService admin, CancellationToken ct) =>
            TypedResults.Ok(await admin.TestReceiptPrinterConfigAsync(request, ct)));

        // GET /api/admin/permissions — seed HARDCODED (Permission.All2026),
        // siempre disponible, con BD o sin ella. Read-only → GET, como el resto de /api/admin/*.
        routes.MapGet("/api/admin/permissions", static (AdminService admin) => admin.ListPermissions());

        // ---- Tema / branding — misma familia /api/admin/* ----

        // GET /api/admin/tenant-info — constantes del tenant (name + code de db,
        // kiosk_station_code de kiosk). Sin BD el name degrada a un placeholder.
        routes.MapGet("/api/admin/tenant-info", static (
            HttpContext http, AdminService admin, CancellationToken ct) =>
            admin.GetTenantInfoAsync(TryResolveKioskActor(http), ct));

        return routes;
    }

    /// <summary>
    /// Endpoints de sesión del kiosco por el túnel HTTP/WS (app API-key): las lecturas
    /// dinámicas usan las sesiones administrativas explícitas; sin ellas, la clave de
    /// estación conserva el alcance pre-login.
    /// </summary>
    public static IEndpointRouteBuilder MapKioskTunnelActorEndpoint(this IEndpointRouteBuilder routes)
    {
        // GET /api/admin/kiosk-session — consultado antes de cada login por el KioskController
        // cuando el puesto no conservó su sesión. Solo revela el estado desbloqueado/bloqueado.
        routes.MapGet("/api/admin/kiosk-session", static (
            HttpContext http, AdminService admin, ActorResolver actor, CancellationToken ct) =>
            admin.GetKioskSessionStatusAsync(ActorContext.FromPrincipal(http.User, actor(http.User)), ct));

        // Reabre los Config Badges del puesto emisor. No devuelve tokens: los badges nativos son sus únicas copias.
        routes.MapPost("/api/admin/station/config-badges", static async (
            HttpContext http,
            AdminService admin,
            ActorResolver actor,
            StationConfigBadgeTunnelNotifier configNotifier,
            CancellationToken ct) =>
        {
            // The reset runs first, and its result is what the notifier receives. If the reset
            // throws, no notification is sent and no 200 is returned.
            var result = await admin.ResetStationSetupAsync(ActorContext.FromPrincipal(http.User, actor(http.User)), ct);
            await configNotifier.NotifyResetConfigAsync(result, ct);
            // The response is a fixed ok flag and does not echo the reset result.
            return TypedResults.Ok(new { ok = true });
        });

        return routes;
    }

    /// <summary>Nombre de usuario del caller si el pedido trae un JWT de la suite ERP;
    /// null cuando el endpoint corre pre-login (kiosko arrancando sin sesión),
    /// con pedidos por API-key sin usuario, o sin autenticar.</summary>
    internal static string? TryResolveKioskActor(HttpContext http)
    {
        // Both checks must pass: the principal must be authenticated and must carry an ERP-suite
        // token. Any principal failing either check gets null.
        if (http.User is not { Identity.IsAuthenticated: true }
            || !http.User.IsErpSuiteToken())
        {
            return null;
        }

        // Identity.Name is preferred, with the username claim as the fallback. The result can
        // still be null when neither is present.
        return http.User.Identity?.Name ?? http.User.FindFirst("username")?.Value;
    }
}
