/*
 * Exposes three authenticated routes under /api/v1: mint a licence request code, load a token
 * issued by the portal, and re-apply the token already on disk. Each handler turns the claims
 * principal into an actor and checks that actor for LicenseManage through
 * EndpointSupport.EnsurePermission before any call into LicenseService. The load and apply
 * handlers pass the actor's Id to the service so the change is recorded against that actor. The
 * load handler also gives the service the HTTP response, so the apply step is scheduled against
 * that response instead of running inside the handler.
 */
using Microsoft.AspNetCore.Http.Features;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Auth;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Lanverex.Server.Licensing;

namespace Lanverex.Server.Features.Licensing;

/// <summary>
/// Licence proof-of-ownership endpoints. Every route is gated on
/// <see cref="OwnedPermissions.LicenseManage"/> and reads the identity from
/// <see cref="HttpContext.User"/> — there is no admin-key fallback, because
/// requesting or loading a licence is an operator action that must name its actor
/// for the audit trail.
/// </summary>
/// <remarks>
/// Every route goes through <see cref="LicenseService"/>, which is the one path
/// that applies a license to the server.
/// </remarks>
public static class LicenseEndpoints
{
    /// <summary>
    /// Registers the licence endpoints into the shared v1 surface.
    /// </summary>
    public static IEndpointRouteBuilder MapLicenseEndpoints(this IEndpointRouteBuilder app)
    {
        // The group only requires an authenticated user. The finer LicenseManage permission is
        // checked inside each handler, so any route added to this group needs its own check.
        var group = app.MapGroup("/api/v1")
            .RequireAuthorization(policy => policy.RequireAuthenticatedUser())
            .WithTags("License");

        group.MapGet("/licenses/request-code", HandleCreate)
            .WithName("GetLicenseRequestCodeV1")
            .WithSummary("Mint the licence request code for this deployment")
            .WithDescription(
                "Builds this deployment's LSR1 proof-of-ownership envelope and returns it inline. "
                + "The server computes the public key and DNS proof itself, so `--export` is never "
                + "needed. Paste the `request_code` at your licensing portal; no file is written.");

        group.MapPost("/licenses/load", HandleLoad)
            .WithName("LoadLicenseTokenV1")
            .WithSummary("Paste the licence the portal returned into this appliance")
            .WithDescription(
                "The human operator's step: paste the token from the licensing portal and the server "
                + "verifies it against the `lanverex_public.pem` embedded in this binary and the "
                + "request code it was issued for, before applying it. Anything else is rejected.");

        group.MapPost("/licenses/apply", HandleApply)
            .WithName("ApplyLicenseTokenV1")
            .WithSummary("Recheck and persist the current on-disk licence token")
            .WithDescription(
                "Re-verifies the current on-disk token, updates the local cache, and then signals systemd "
                + "to bring the service back so the running host reflects the committed entitlement.");
        return app;
    }

    private static async Task<LicenseRequestCodeDto> HandleCreate(
        string? key,
        System.Security.Claims.ClaimsPrincipal user,
        ActorResolver actorResolver,
        IUserRepository users,
        LicenseService licenses,
        CancellationToken cancellationToken)
    {
        // The actor is resolved first because EnsurePermission takes both the actor and the
        // original principal.
        var actor = await actorResolver.ResolveAsync(user, cancellationToken);
        EndpointSupport.EnsurePermission(actor, user, OwnedPermissions.LicenseManage);
        // Minting uses no request data or actor Id. Only the permission check depends on the
        // caller.
        return licenses.MintRequestCode();
    }

    private static async Task<LicenseStatusDto> HandleLoad(
        LoadLicenseTokenRequest r,
        HttpContext http,
        System.Security.Claims.ClaimsPrincipal u,
        ActorResolver a,
        IUserRepository users,
        LicenseService licenses,
        CancellationToken ct)
    {
        var actor = await a.ResolveAsync(u, ct);
        EndpointSupport.EnsurePermission(actor, u, OwnedPermissions.LicenseManage);
        var status = await licenses.LoadAsync(r.LicenseToken, actor.Id, ct);
        // This runs after LoadAsync has finished, so it receives the status that was just
        // produced. The response object ties the scheduled apply step to this request.
        licenses.ScheduleApplyAfterCommit(http.Response, status);
        return status;
    }

    private static async Task<LicenseStatusDto> HandleApply(
        System.Security.Claims.ClaimsPrincipal u,
        ActorResolver a,
        IUserRepository users,
        LicenseService licenses,
        TerminalAdmission terminals,
        BrandPackageInstaller brands,
        CancellationToken ct)
    {
        var actor = await a.ResolveAsync(u, ct);
        EndpointSupport.EnsurePermission(actor, u, OwnedPermissions.LicenseManage);
        // The terminal admission and brand installer services are passed by name alongside the
        // actor Id. The handler adds nothing beyond returning the service's status.
        var status = await licenses.ApplyCurrentLicenseAsync(
            actor.Id, ct, additionalScope: terminals, activatedBrand: brands);
        return status;
    }
}
