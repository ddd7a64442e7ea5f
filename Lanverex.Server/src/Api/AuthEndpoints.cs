/*
 * Maps the /auth routes for password login and logout on the admin panel, and places both under
 * the "login" rate limiting policy.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Lanverex.Application.Admin;
using Lanverex.Contracts;

namespace Lanverex.Server.Api;

/// <summary>
/// Endpoints de autenticación del panel admin web.
/// Acceso mediante cuenta propia (<c>users</c>) + sesión por contraseña, sin PIN de terminal.
/// </summary>
public static class AuthEndpoints
{
    public static IEndpointRouteBuilder MapAuthEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // The "login" rate limiting policy is attached at group level, so it covers both
        // /auth/login and /auth/logout.
        var grp = endpoints.MapGroup("/auth").WithTags("Auth").RequireRateLimiting("login");

        // ---------- Login panel por contraseña (bootstrap admin + cuentas users) ----------
        grp.MapPost("/login", async Task<Results<Ok<AuthPasswordResult>, UnauthorizedHttpResult>>
            (PasswordLoginRequest request, HttpContext http, AdminService admin, CancellationToken ct) =>
        {
            // The client IP comes from the HttpContext, not the request body. A null result from
            // LoginAsync maps to 401, and anything else is returned as 200 with the result.
            var result = await admin.LoginAsync(request.Username, request.Password, HttpHelper.GetClientIp(http), ct);
            return result is null
                ? TypedResults.Unauthorized()
                : TypedResults.Ok(result);
        });

        // Logout always returns 204 without reading the request.
        grp.MapPost("/logout", () => TypedResults.NoContent());

        return endpoints;
    }
}
