/*
 * Registers the cashier-app HTTP surface: the JWT session routes (login, refresh, logout, me), the
 * attendance punch and report routes, and the antifraud summary. Each handler is a thin adapter.
 * It binds the body, the query, the caller's ClaimsPrincipal and DI services, then hands them to
 * AuthService, AttendanceService or AntifraudService, and none keeps state of its own.
 * MapAuthEndpoints chains the other two mapping methods, so one call registers the whole set.
 * Wherever a service needs an actor, it is obtained by invoking the ActorResolver delegate on the
 * same principal that is passed alongside it.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using Lanverex.Application.Auth;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Administration;
using Lanverex.Server.Auth;

namespace Lanverex.Server.Endpoints;

/// <summary>
/// Endpoints de autenticación: login/refresh/logout y /me. Y el punch de asistencia
/// (clave y huella) con su reporte — es la misma app de cajeros.
/// </summary>
public static class AuthEndpoints
{
    public static IEndpointRouteBuilder MapAuthEndpoints(this IEndpointRouteBuilder routes)
    {
        // POST /api/auth/login — valida credenciales y devuelve el JWT de acceso +
        // refresh.
        routes.MapPost("/api/auth/login", async (LoginRequest request, AuthService service, CancellationToken ct) =>
        {
            var result = await service.LoginAsync(request, ct);
            // A null login result from the service is the only path to 401; any non-null result
            // becomes the 200 body.
            return result is null ? Results.Unauthorized() : TypedResults.Ok(result);
        });

        // POST /api/auth/refresh — emite par nuevo a partir del refresh (cookie o body).
        routes.MapPost("/api/auth/refresh", async (
            RefreshRequest? request,
            HttpContext http,
            AuthService service,
            CancellationToken ct) =>
        {
            // A token in the JSON body takes precedence over the refresh cookie. The cookie is
            // read only when the body is absent or carries no token. If both are missing, a null
            // token is still forwarded to RefreshAsync.
            var refreshToken = request?.RefreshToken ?? RefreshCookie.Read(http.Request);
            var result = await service.RefreshAsync(new RefreshRequest(refreshToken), ct);
            return result is null ? Results.Unauthorized() : TypedResults.Ok(result);
        });

        // POST /api/auth/logout — revoca el refresh token (cookie o body) e idempotente.
        routes.MapPost("/api/auth/logout", async (
            RefreshRequest? request,
            HttpContext http,
            AuthService service,
            CancellationToken ct) =>
        {
            var refreshToken = request?.RefreshToken ?? RefreshCookie.Read(http.Request);
            await service.LogoutAsync(new RefreshRequest(refreshToken), ct);
            // The response is 204 whatever LogoutAsync does with the token, including a null one,
            // so repeated logouts look identical to the client.
            return Results.NoContent();
        });

        // GET /api/auth/me — usuario actual a partir del JWT + permisos normalizados.
        routes.MapGet("/api/auth/me", (ClaimsPrincipal user, ActorResolver actor) =>
            user.Claims.Any() ? TypedResults.Ok(AuthService.Me(user, actor(user))) : Results.Unauthorized());

        // Because these two calls live here, mapping the auth routes also registers attendance and
        // antifraud. Calling those mapping methods again elsewhere would add the same routes a
        // second time.
        routes.MapAttendanceEndpoints();
        routes.MapAntifraudEndpoints();

        return routes;
    }

    /// <summary>
    /// POST /api/attendance/punch, POST /api/attendance/punch/fingerprint y
    /// GET /api/attendance/report. Mismo contrato que la app de cajeros.</summary>
    public static IEndpointRouteBuilder MapAttendanceEndpoints(this IEndpointRouteBuilder routes)
    {
        // POST /api/attendance/punch — marca por clave/username.
        routes.MapPost("/api/attendance/punch", static (PunchRequest request, AttendanceService attendance, CancellationToken ct) =>
            attendance.PunchByPasswordAsync(request, ct));

        // POST /api/attendance/punch/fingerprint — marca por huella.
        routes.MapPost("/api/attendance/punch/fingerprint", static (FingerprintPunchRequest request, AttendanceService attendance, CancellationToken ct) =>
            attendance.PunchByFingerprintAsync(request, ct));

        // GET /api/attendance/report — resumen + detalle por empleado en el rango
        // from/to (ambos obligatorios). Trasladado del resolver de GraphQL
        // (AttendanceReportFieldResolver); sin paging (filas máximo = empleados).
        routes.MapGet("/api/attendance/report", static (
            DateOnly from,
            DateOnly to,
            ClaimsPrincipal user,
            ActorResolver actor,
            AttendanceService attendance,
            CancellationToken ct) =>
            attendance.ReportAsync(user, from, to, actor(user), ct));

        return routes;
    }

    /// <summary>POST /api/antifraud/summary — resumen de integridad del libro
    /// (éxitos por origen correlacionados con operaciones huérfanas dentro del
    /// tiempo razonable, intentos fallidos, anulaciones).
    /// </summary>
    public static IEndpointRouteBuilder MapAntifraudEndpoints(this IEndpointRouteBuilder routes)
    {
        routes.MapPost("/api/antifraud/summary", static (
            AntifraudQuery query,
            ClaimsPrincipal user,
            ActorResolver actor,
            AntifraudService antifraud,
            CancellationToken ct) =>
            antifraud.GetSummaryAsync(query, user, actor(user), ct));

        return routes;
    }
}
