/*
 * Defines the authentication and terminal-administration HTTP routes. Token renewal reads the
 * bearer token itself, with the lifetime check off and a grace window added, then the AuthService
 * issues the new session and the TerminalAdmission records the device. The terminal routes share
 * one authorized group; each resolves the caller into an actor and passes it with the request data
 * to the TerminalService.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Auth;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Lanverex.Server.Licensing;

namespace Lanverex.Server.Api;

/// <summary>Authentication lifecycle, terminal registry and device admission endpoints.</summary>
public static class SecurityEndpoints
{
    /// <summary>Maps JWT renewal and terminal administration without mixing it into the business resources.</summary>
    public static IEndpointRouteBuilder MapSecurityApi(this IEndpointRouteBuilder app)
    {
        // This route sits on app rather than the authorized group, because normal bearer
        // authentication would reject an expired token before renewal could happen;
        // ReadRenewableTokenAsync does the checking instead. The named "auth" rate-limit policy
        // applies.
        app.MapPost("api/v1/auth/refresh", async (
            RefreshSessionRequest request,
            HttpContext http,
            AuthService auth,
            TerminalAdmission terminals,
            IOptionsMonitor<JwtBearerOptions> jwt,
            IOptions<SecurityOptions> security,
            IClock clock,
            CancellationToken ct) =>
        {
            // Signature, issuer and audience must all pass before claims are trusted for renewal.
            var token = await ReadRenewableTokenAsync(http, jwt.Get(JwtBearerDefaults.AuthenticationScheme), security.Value, clock.UtcNow);

            // The token subject must parse as a Guid account id; a missing or malformed subject
            // ends the request as unauthorized.
            if (!Guid.TryParse(token.Subject, out var accountId))
            {
                throw AppException.Unauthorized("auth.required", "Debe iniciar sesión.");
            }

            // The "tid" claim becomes the terminal id only when present and a valid Guid;
            // otherwise null is passed on to RefreshAsync.
            var terminalId = token.TryGetClaim("tid", out var idClaim) && Guid.TryParse(idClaim.Value, out var stored) ? (Guid?)stored : null;
            // A "term" claim in the token takes precedence, so the request body's Terminal is used
            // only when the token carries none.
            var terminal = token.TryGetClaim("term", out var terminalClaim) ? terminalClaim.Value : request.Terminal;

            // Remote unlock proved the account but not the last local desk authorization, so it must ask PIN again.
            var remoteUnlock = token.TryGetClaim("rmt", out var remoteClaim) && remoteClaim.Value == "1";
            // The check applies only when the request carries the tunnel's remote-origin feature;
            // local requests skip it whatever "rmt" holds.
            if (http.Features.Get<Tunnel.RemoteOriginFeature>() is not null && !remoteUnlock)
            {
                throw AppException.Unauthorized("remote.local_session", "Ingrese de nuevo con su PIN.");
            }

            // Refresh runs before admission, so a failed refresh throws before the device is
            // admitted.
            var dto = await auth.RefreshAsync(accountId, terminalId, terminal, request.Platform, ct);
            terminals.Admit(request.Platform, request.DeviceId, terminal);
            return dto;
        }).RequireRateLimiting("auth");

        // Every route in this group requires an authenticated principal, and each handler resolves
        // it into an actor before calling the service.
        var secured = app.MapGroup("api/v1").RequireAuthorization();

        secured.MapGet("terminals", async (ClaimsPrincipal user, ActorResolver actors, TerminalService service, CancellationToken ct) =>
            await service.ListAsync(await actors.ResolveAsync(user, ct), ct));

        secured.MapPut("terminals/session-timeout", async (SessionTimeoutRequest request, ClaimsPrincipal user, ActorResolver actors, TerminalService service, CancellationToken ct) =>
            await service.SetSessionTimeoutAsync(await actors.ResolveAsync(user, ct), request, ct));

        secured.MapPut("terminals/fixed-register", async (FixedRegisterRequest request, ClaimsPrincipal user, ActorResolver actors, TerminalService service, CancellationToken ct) =>
            await service.SetFixedRegisterAsync(await actors.ResolveAsync(user, ct), request, ct));

        secured.MapPost("terminals/{id:guid}/approve", async (Guid id, ClaimsPrincipal user, ActorResolver actors, TerminalService service, CancellationToken ct) =>
            await service.ApproveAsync(await actors.ResolveAsync(user, ct), id, ct));

        secured.MapPost("terminals/{id:guid}/revoke", async (Guid id, ClaimsPrincipal user, ActorResolver actors, TerminalService service, CancellationToken ct) =>
            await service.RevokeAsync(await actors.ResolveAsync(user, ct), id, ct));

        secured.MapPut("terminals/{id:guid}", async (Guid id, SaveTerminalRequest request, ClaimsPrincipal user, ActorResolver actors, TerminalService service, CancellationToken ct) =>
            await service.SaveAsync(await actors.ResolveAsync(user, ct), id, request, ct));

        return app;
    }

    /// <summary>
    /// Validates the bearer token even after its normal lifetime has expired, but never outside configured
    /// issuer/audience/signing rules and only within the configured session-hours window after expiry.
    /// </summary>
    private static async Task<JsonWebToken> ReadRenewableTokenAsync(
        HttpContext http, JwtBearerOptions options, SecurityOptions security, DateTime nowUtc)
    {
        // A missing Authorization header becomes an empty string, which fails the prefix check
        // below.
        var header = http.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            throw AppException.Unauthorized("auth.required", "Debe iniciar sesión.");
        }

        // The shared options are cloned so that turning off the lifetime check affects only this
        // renewal and not ordinary bearer authentication.
        var validation = options.TokenValidationParameters.Clone();
        validation.ValidateLifetime = false;

        // The "Bearer " prefix (7 characters) is sliced off and surrounding whitespace trimmed
        // before validation.
        var result = await new JsonWebTokenHandler().ValidateTokenAsync(header["Bearer ".Length..].Trim(), validation);
        // Validation failure, or a token that is not a JsonWebToken, is rejected the same way.
        if (!result.IsValid || result.SecurityToken is not JsonWebToken token)
        {
            throw AppException.Unauthorized("auth.invalid_token", "La sesión no es válida. Ingrese de nuevo.");
        }

        // Grace window is ValidTo plus SessionHours, never less than one hour. Example: token
        // expiring at 10:00 with SessionHours 0 is accepted until 11:00; with SessionHours 8 until
        // 18:00.
        if (token.ValidTo.AddHours(Math.Max(1, security.SessionHours)) < nowUtc)
        {
            throw AppException.Unauthorized("auth.expired", "La sesión venció. Ingrese de nuevo.");
        }

        return token;
    }
}
