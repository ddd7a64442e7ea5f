/*
 * Maps the authentication HTTP routes: a terminal-gated list of active users, PIN and fingerprint
 * login, logout, and supervisor authorization. Login and logout first pass through
 * TerminalAdmission, and login then hands the credential check to AuthService. A successful login
 * returns a SessionDto built from the user's id, full name and role name. Refused terminals and
 * rejected credentials are reported by throwing UnauthorizedAccessException rather than by
 * returning a result. The authorize route resolves the caller within the requested branch and
 * copies the service's decision onto the request's DTO.
 */
using System.Security.Claims;
using Lanverex.Application.Auth;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Entities;
using Lanverex.Server.Auth;
using Lanverex.Server.Licensing;

namespace Lanverex.Server.Endpoints;

public static class AuthEndpoints
{
    public static IEndpointRouteBuilder MapAuthEndpoints(this IEndpointRouteBuilder app)
    {
        // PUBLIC: lista mínima (solo nombre) de cajeros activos de una sucursal,
        // para elegir a quién ingresar el PIN en el login. No expone rol ni PIN.
        app.MapGet("/api/auth/users", async (
            HttpContext http, AuthService auth, ITerminalGate terminals, CancellationToken ct) =>
        {
            // The gate check comes before the lookup, so a terminal that is not authorized gets an
            // exception instead of the names.
            if (!await terminals.IsAuthorizedAsync(http.ResolveRemoteIp(), http.ResolveTerminalId(), ct))
                throw new UnauthorizedAccessException("Terminal no autorizada.");
            return await auth.ListActiveUsersAsync(ct);
        });

        app.MapPost("/api/auth/login", async (PinLoginRequest request, AuthService auth,
            TerminalAdmission terminals, CancellationToken ct) =>
        {
            // Admission is enforced before the PIN is checked, so a refused terminal never reaches
            // AuthService.
            terminals.EnforceLogin();
            // A null user covers both a wrong PIN and an inactive user, and both produce the same
            // message.
            var user = await auth.LoginWithPinAsync(request.UserId, request.Pin, ct)
                ?? throw new UnauthorizedAccessException("PIN inválido o usuario inactivo.");
            return new SessionDto(user.Id, user.FullName, user.Role.ToString());
        });

        // FINGERPRINT FIRST: el cajero se identifica biométricamente y reemplaza la
        // lista de cajeros; el PIN solo se pide como fallback si esto falla.
        app.MapPost("/api/auth/login-fingerprint", async (FingerprintLoginRequest request, AuthService auth,
            TerminalAdmission terminals, CancellationToken ct) =>
        {
            terminals.EnforceLogin();
            var (outcome, user) = await auth.LoginWithFingerprintAsync(request.Template, ct);
            // Only Match yields a session, and the ! there relies on a user coming back with that
            // outcome. Every other outcome, including any value not listed, throws.
            return outcome switch
            {
                FingerprintLoginOutcome.Match =>
                    new SessionDto(user!.Id, user.FullName, user.Role.ToString()),
                FingerprintLoginOutcome.WeakMatch =>
                    throw new UnauthorizedAccessException("Huella débil (señal insuficiente), reintente con más presión."),
                FingerprintLoginOutcome.ModelIncompatible =>
                    throw new UnauthorizedAccessException("La huella fue registrada con un lector incompatible (dedo-reader-reader). Reregístrela."),
                _ => throw new UnauthorizedAccessException("Huella no reconocida."),
            };
        });

        app.MapPost("/api/auth/logout", (LogoutRequest request, TerminalAdmission terminals) =>
        {
            // Responds with 204 No Content once the admission check passes.
            terminals.EnforceLogout();
            return Results.NoContent();
        });

        // El backend resuelve actor + rol + sucursal y valida el rol del authorizer.
        app.MapPost("/api/auth/authorize", async (
            SupervisorAuthorizationRequest request, ClaimsPrincipal user, ActorResolver actors,
            SupervisorAuthorizationService service, CancellationToken ct) =>
        {
            // The actor's id and role come from the authenticated principal scoped to
            // request.BranchId, not from fields the client supplies.
            var actor = await actors.ResolveWithinBranchAsync(user, request.BranchId, ct);
            var dto = BackgroundJobAdapters.ToDto(request);
            var result = await service.AuthorizeAsync(
                BackgroundJobAdapters.ToInput(dto, request.BranchId, actor.Id, actor.Role),
                ct);
            // The with expression returns a copy of the DTO, filling in Approved and Message from
            // the service result.
            return dto with { Approved = result.Approved, Message = result.Message };
        });
        // Returning app lets the caller chain further Map calls.
        return app;
    }
}
