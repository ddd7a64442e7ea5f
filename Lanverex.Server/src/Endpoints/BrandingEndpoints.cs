/*
 * Maps two read endpoints that return what AdminService builds for the tenant's identity: the
 * branding payload and a tenant-info snapshot. Neither handler does work of its own beyond passing
 * the cancellation token through. The tenant-info route also builds an ActorContext from the
 * caller's principal and the ActorResolver result, so the service can add per-user fields.
 */
using System.Security.Claims;
using Lanverex.Application.Admin;
using Lanverex.Application.Auth;
using Lanverex.Contracts;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Endpoints de branding — trasladado del <c>BrandingResolver</c> de GraphQL
/// (parte de la migración de lectura GraphQL→REST).
/// Read-only y resiliente como el resto (<see cref="DatabaseUnavailableException"/>
/// → 503). Separado de <see cref="AdminEndpoints"/> por convención: el branding es
/// identificación del tenant ("este cliente"), no administración. La consume la
/// barra de título y el cierre de sesión restringido.
/// </summary>
public static class BrandingEndpoints
{
    /// <summary>
    /// The branding route takes no principal, so its result cannot vary by caller, while
    /// tenant-info depends on whoever the ClaimsPrincipal names.
    /// </summary>
    public static IEndpointRouteBuilder MapBrandingEndpoints(this IEndpointRouteBuilder routes)
    {
        // GET /api/branding — completo: constantes del tenant + los 6 colores efectivos
        // en tiempo de ejecución, resueltos del site resource (hex validado + fallback,
        // regla compartida en Lanverex.Application.Admin.BrandingResolution).
        // Sin BD → warmup 503. La
        // forma que esperan la pantalla de pre-login (logo + colores) y
        // la barra (tema + nombre/texto ventana + logo).
        routes.MapGet("/api/branding", static (AdminService admin, CancellationToken ct) =>
            admin.GetBrandingAsync(ct));

        // GET /api/tenant-info — snapshot de identidad del tenant para el consumidor
        // remoto: name + code (de db), kiosk_station_code (de kiosk)
        // + role y last_login_at del usuario (JWT). Sin branding. Sesión requerida.
        routes.MapGet("/api/tenant-info", static (
            AdminService admin, ClaimsPrincipal user, ActorResolver actor, CancellationToken ct) =>
            admin.GetTenantInfoAsync(ActorContext.FromPrincipal(user, actor(user)), ct));

        return routes;
    }
}
