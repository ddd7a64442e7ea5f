/*
 * Maps the server's own HTTP routes. Most of them sit on an api/v1 group: first-run setup, server
 * info, brand data, PIN and fingerprint sign-in, logout, supervisor authorization, and a nested
 * authorized group for users, roles, audit, backups, document series, voids, integrations and
 * purchase corrections. Brand files are mapped on the root builder instead. Most authorized
 * handlers first turn the caller's ClaimsPrincipal into an actor through ActorResolver and hand
 * that actor to an application service. Sign-in and logout work together with TerminalAdmission: a
 * device takes a seat after a successful login and gives it back on logout.
 */
using System.Reflection;
using System.Security.Claims;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.StaticFiles;
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Admin;
using Lanverex.Application.Auth;
using Lanverex.Application.Integrations;
using Lanverex.Application.Retail;
using Lanverex.Application.Setup;
using Lanverex.Contracts;
using Lanverex.Server.Auth;
using Lanverex.Server.Hosting;
using Lanverex.Server.Licensing;

namespace Lanverex.Server.Api;

/// <summary>
/// API v1 of the server itself: first-run setup, server info, brand and sign-in. Everything the
/// login screen needs is here and answers without a session.
/// </summary>
public static partial class ApiEndpoints
{
    /// <summary>The server's own version, as the assembly carries it (without the source hash).</summary>
    public static string ServerVersion { get; } =
        (typeof(ApiEndpoints).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? typeof(ApiEndpoints).Assembly.GetName().Version?.ToString() ?? "0.0.0").Split('+')[0];

    /// <summary>The contract version this server speaks; see <see cref="Middleware.ApiVersionMiddleware"/>.</summary>
    public const int ApiVersion = 1;

    /// <summary>
    /// The local backup files live on the disk of the computer that runs the server: a cloud
    /// server does not hand its folders to the stores it hosts.
    /// </summary>
    public static void RequireLocalBackupFolders(ServerOptions server)
    {
        // A local server falls through and returns with nothing done. Only a server whose options
        // report IsCloud gets the Forbidden AppException with the "backup.local_only" code.
        if (server.IsCloud)
        {
            throw AppException.Forbidden("backup.local_only", "Las copias locales se manejan solo en el servidor del local.");
        }
    }

    /// <summary>
    /// Registers every route and returns the same builder, so the call chains with the other
    /// Map…Api extensions.
    /// </summary>
    public static IEndpointRouteBuilder MapLanverexApi(this IEndpointRouteBuilder app)
    {
        // The group adds only the api/v1 prefix and no authorization. That is why the setup, info,
        // brand and login routes below answer anonymous callers, while the admin group further
        // down adds RequireAuthorization itself.
        var api = app.MapGroup("api/v1");

        // ---------- Instalación ----------
        // A cloud server asks for the setup code its operator was given; a local one does not.
        api.MapGet("setup", async (SetupService setup, IOptions<ServerOptions> server, CancellationToken ct) =>
            await setup.GetStatusAsync(ct) with { RequiresSetupCode = server.Value.IsCloud });

        // Order matters here. The setup code is checked before anything is written, then the
        // business is created, then the demo license is started, and only then is the cloud code
        // consumed. A failure in CompleteAsync or StartDemoAsync therefore leaves the code usable
        // for another attempt. A missing SetupCode is compared as an empty string rather than
        // null.
        api.MapPost("setup", async (SetupRequest request, SetupService setup, IOptions<ServerOptions> server,
            CloudSetupCode code, LicenseService licenses, CancellationToken ct) =>
        {
            if (server.Value.IsCloud && !code.Matches(request.SetupCode ?? ""))
            {
                throw AppException.Forbidden("setup.code", "El código de configuración no es válido.");
            }

            await setup.CompleteAsync(request, ct);
            // The new business starts the local trial under its own name and contact.
            await licenses.StartDemoAsync(request.BusinessName, request.Email, request.Phone, ct);
            // A local server never checked a code, so there is nothing to consume.
            if (server.Value.IsCloud)
            {
                code.Consume();
            }

            // Success carries no body: 204 No Content.
            return Results.NoContent();
        }).RequireRateLimiting("auth");

        // Gathers the version, deployment mode, enabled modules, client and API version bounds,
        // license mode and identity into one ServerInfoDto. The license mode is evaluated on every
        // call.
        api.MapGet("info", async (IModuleGate modules, LicenseService licenses, IOptions<ServerOptions> server,
            ServerIdentity identity, CancellationToken ct) =>
        {
            // ServerIdentity supplies the business name and the server id as a pair, and both go
            // into the DTO unchanged.
            var (name, serverId) = await identity.GetAsync(ct);
            // The last field is true only when the server is both cloud and flagged PublicDemo. A
            // local server with PublicDemo set still reports false.
            return new ServerInfoDto(
                ServerVersion,
                server.Value.DeploymentMode.ToString(),
                [.. modules.Enabled.Select(m => m.ToString())],
                server.Value.MinClientApiVersion,
                ApiVersion,
                licenses.Evaluate().Mode.ToString(),
                name,
                serverId,
                server.Value.IsCloud && server.Value.PublicDemo);
        });

        // ---------- Marca ----------
        api.MapGet("brand", (IBrandProvider brand) => brand.Current);
        // Brand files live under the server base, not under api/v1; each goes with its own type
        // (an SVG logo sent as octet-stream is not drawn under nosniff).
        app.MapGet("brand/{file}", (string file, IBrandProvider brand) =>
            brand.ResolveAsset(file) is { } path
                ? Results.File(path, new FileExtensionContentTypeProvider().TryGetContentType(path, out var type) ? type : "application/octet-stream")
                : Results.NotFound());

        // ---------- Autenticación ----------
        api.MapGet("auth/users", (AuthService auth, CancellationToken ct) => auth.GetLoginUsersAsync(false, ct))
            .RequireRateLimiting("auth-users");

        // If LoginWithPinAsync throws, the handler exits before Admit runs, so a failed PIN never
        // takes a terminal seat. The session object from the service is the response body.
        api.MapPost("auth/pin", async (PinLoginRequest request, AuthService auth, TerminalAdmission terminals, CancellationToken ct) =>
        {
            var session = await auth.LoginWithPinAsync(request, ct);
            // The device takes a terminal seat only once its user is in.
            terminals.Admit(request.Platform, request.DeviceId, request.Terminal);
            return session;
        }).RequireRateLimiting("auth");

        // Same flow as the PIN login: authenticate first, then admit the device using the
        // platform, device id and terminal taken from the request body.
        api.MapPost("auth/fingerprint", async (FingerprintLoginRequest request, AuthService auth, TerminalAdmission terminals, CancellationToken ct) =>
        {
            var session = await auth.LoginWithFingerprintAsync(request, ct);
            terminals.Admit(request.Platform, request.DeviceId, request.Terminal);
            return session;
        }).RequireRateLimiting("auth");

        // Logging out frees the device's terminal seat; the token simply expires.
        api.MapPost("auth/logout", (LogoutRequest request, TerminalAdmission terminals) =>
        {
            // The seat to free is named by the request body, not by the token's claims. The route
            // only requires that some valid session presents it.
            terminals.Release(request.Platform, request.DeviceId, request.Terminal);
            return Results.NoContent();
        }).RequireAuthorization();

        // Needs both a session and the "auth" rate limit. The caller is resolved to an actor and
        // passed, with the request, to SupervisorAuthorizationService; its result is the response.
        api.MapPost("auth/supervisor", async (SupervisorAuthorizationRequest request, ClaimsPrincipal user, ActorResolver actors,
            SupervisorAuthorizationService supervisors, CancellationToken ct) =>
            await supervisors.AuthorizeAsync(await actors.ResolveAsync(user, ct), request, ct))
            .RequireAuthorization().RequireRateLimiting("auth");

        // ---------- Usuarios, roles, auditoría y respaldos ----------
        // Every route needs a session; AdminService checks each permission itself.
        var admin = api.MapGroup("").RequireAuthorization();
        // Each admin route follows one shape. It resolves the caller's ClaimsPrincipal to an
        // actor, then calls the service with that actor first and the route, query or body values
        // after it.
        admin.MapGet("users", async (ClaimsPrincipal u, ActorResolver a, AdminService s, CancellationToken ct) =>
            await s.GetUsersAsync(await a.ResolveAsync(u, ct), ct));
        admin.MapPost("users", async (CreateUserRequest r, ClaimsPrincipal u, ActorResolver a, AdminService s, CancellationToken ct) =>
            await s.CreateUserAsync(await a.ResolveAsync(u, ct), r, ct));
        admin.MapPut("users/{id:guid}", async (Guid id, UpdateUserRequest r, ClaimsPrincipal u, ActorResolver a, AdminService s, CancellationToken ct) =>
            await s.UpdateUserAsync(await a.ResolveAsync(u, ct), id, r, ct));
        admin.MapGet("roles", async (ClaimsPrincipal u, ActorResolver a, AdminService s, CancellationToken ct) =>
            await s.GetRolesAsync(await a.ResolveAsync(u, ct), ct));
        admin.MapPost("roles", async (SaveRoleRequest r, ClaimsPrincipal u, ActorResolver a, AdminService s, CancellationToken ct) =>
            await s.CreateRoleAsync(await a.ResolveAsync(u, ct), r, ct));
        admin.MapPut("roles/{id:guid}", async (Guid id, SaveRoleRequest r, ClaimsPrincipal u, ActorResolver a, AdminService s, CancellationToken ct) =>
            await s.UpdateRoleAsync(await a.ResolveAsync(u, ct), id, r, ct));
        // Unlike its neighbours, this route resolves no actor and calls GetPermissions
        // synchronously, so any signed-in user receives the list.
        admin.MapGet("permissions", (AdminService s) => s.GetPermissions());
        // take comes from the query string. When it is absent, the service is asked for 100
        // entries.
        admin.MapGet("audit", async (int? take, ClaimsPrincipal u, ActorResolver a, AdminService s, CancellationToken ct) =>
            await s.GetAuditAsync(await a.ResolveAsync(u, ct), take ?? 100, ct));
        // The filter arrives as a JSON AuditQuery body, which is why this query is a POST.
        admin.MapPost("audit/query", async (AuditQuery q, ClaimsPrincipal u, ActorResolver a, AdminService s, CancellationToken ct) =>
            await s.QueryAuditAsync(await a.ResolveAsync(u, ct), q, ct));
        admin.MapGet("audit/actions", async (ClaimsPrincipal u, ActorResolver a, AdminService s, CancellationToken ct) =>
            await s.AuditActionsAsync(await a.ResolveAsync(u, ct), ct));
        // The request has no body; the resolved actor is the only input the backup run gets.
        admin.MapPost("backup", async (ClaimsPrincipal u, ActorResolver a, AdminService s, CancellationToken ct) =>
            await s.RunBackupAsync(await a.ResolveAsync(u, ct), ct));
        // GetBackupLocation is synchronous. The lambda is async only to await the actor
        // resolution.
        admin.MapGet("backup/location", async (ClaimsPrincipal u, ActorResolver a, AdminService s, CancellationToken ct) =>
            s.GetBackupLocation(await a.ResolveAsync(u, ct)));
        admin.MapPut("backup/location", async (SaveBackupLocationRequest r, ClaimsPrincipal u, ActorResolver a, AdminService s, CancellationToken ct) =>
            await s.SaveBackupLocationAsync(await a.ResolveAsync(u, ct), r, ct));
        // path is an optional query value and is passed to BrowseBackupFolders as given, null
        // included.
        admin.MapGet("backup/folders", async (string? path, ClaimsPrincipal u, ActorResolver a, AdminService s, CancellationToken ct) =>
            s.BrowseBackupFolders(await a.ResolveAsync(u, ct), path));
        // Like the location read, folder creation is synchronous once the actor is resolved.
        admin.MapPost("backup/folders", async (CreateFolderRequest r, ClaimsPrincipal u, ActorResolver a, AdminService s, CancellationToken ct) =>
            s.CreateBackupFolder(await a.ResolveAsync(u, ct), r));

        // ---------- Series de documentos, anulaciones, integraciones, correcciones de compra ----------
        admin.MapGet("document-series", (DocumentSeriesService s, CancellationToken ct) => s.ListAsync(ct));
        // The GET above calls ListAsync with no actor, while saving the prefixes resolves one.
        // Only the write carries the caller's identity to the service.
        admin.MapPut("document-series", async (SaveDocumentPrefixesRequest r, ClaimsPrincipal u, ActorResolver a, DocumentSeriesService s, CancellationToken ct) =>
            await s.SaveAsync(await a.ResolveAsync(u, ct), r, ct));
        // The {kind:int} constraint accepts any integer, which is cast directly to SeriesKind; the
        // peeked number is wrapped in NextNumberDto. For example, /document-series/2/next passes
        // (SeriesKind)2.
        admin.MapGet("document-series/{kind:int}/next", async (int kind, ClaimsPrincipal u, ActorResolver a, DocumentSeriesService s, CancellationToken ct) =>
            new NextNumberDto(await s.PeekAsync(await a.ResolveAsync(u, ct), (Lanverex.Domain.Cash.SeriesKind)kind, ct)));
        // kind is not in the route, so it is bound from the query string as a VoidKind. The list
        // call gets no actor.
        admin.MapGet("voids", (VoidKind kind, DocumentVoidService s, CancellationToken ct) => s.ListAsync(kind, ct));
        // Voiding passes the caller's actor and the VoidDocumentRequest body to
        // DocumentVoidService.
        admin.MapPost("voids", async (VoidDocumentRequest r, ClaimsPrincipal u, ActorResolver a, DocumentVoidService s, CancellationToken ct) =>
            await s.VoidAsync(await a.ResolveAsync(u, ct), r, ct));
        // All integration routes resolve the actor. Create and update share
        // SaveIntegrationRequest, and updates take the id from the route.
        admin.MapGet("integrations", async (ClaimsPrincipal u, ActorResolver a, IntegrationService s, CancellationToken ct) =>
            await s.ListAsync(await a.ResolveAsync(u, ct), ct));
        admin.MapPost("integrations", async (SaveIntegrationRequest r, ClaimsPrincipal u, ActorResolver a, IntegrationService s, CancellationToken ct) =>
            await s.CreateAsync(await a.ResolveAsync(u, ct), r, ct));
        admin.MapPut("integrations/{id:guid}", async (Guid id, SaveIntegrationRequest r, ClaimsPrincipal u, ActorResolver a, IntegrationService s, CancellationToken ct) =>
            await s.UpdateAsync(await a.ResolveAsync(u, ct), id, r, ct));
        // Rotation has no body: besides the actor, the service gets only the integration id from
        // the route.
        admin.MapPost("integrations/{id:guid}/rotate", async (Guid id, ClaimsPrincipal u, ActorResolver a, IntegrationService s, CancellationToken ct) =>
            await s.RotateKeyAsync(await a.ResolveAsync(u, ct), id, ct));
        // active is a required bool read from the query string, as in …/active?active=false. The
        // same route switches the integration either way.
        admin.MapPost("integrations/{id:guid}/active", async (Guid id, bool active, ClaimsPrincipal u, ActorResolver a, IntegrationService s, CancellationToken ct) =>
            await s.SetActiveAsync(await a.ResolveAsync(u, ct), id, active, ct));
        admin.MapPost("integrations/{id:guid}/revoke", async (Guid id, ClaimsPrincipal u, ActorResolver a, IntegrationService s, CancellationToken ct) =>
            await s.RevokeAsync(await a.ResolveAsync(u, ct), id, ct));
        // Purchase corrections work in three steps keyed by the purchase id: read the source to
        // correct, post the correction body, then list the corrections made.
        admin.MapGet("purchases/{id:guid}/correction-source", async (Guid id, ClaimsPrincipal u, ActorResolver a, PurchaseCorrectionService s, CancellationToken ct) =>
            await s.GetSourceAsync(await a.ResolveAsync(u, ct), id, ct));
        admin.MapPost("purchases/{id:guid}/correct", async (Guid id, CorrectPurchaseRequest r, ClaimsPrincipal u, ActorResolver a, PurchaseCorrectionService s, CancellationToken ct) =>
            await s.CorrectAsync(await a.ResolveAsync(u, ct), id, r, ct));
        admin.MapGet("purchases/{id:guid}/corrections", async (Guid id, ClaimsPrincipal u, ActorResolver a, PurchaseCorrectionService s, CancellationToken ct) =>
            await s.ListAsync(await a.ResolveAsync(u, ct), id, ct));

        // Returns the root builder, not the api group, so chaining continues at the server base.
        return app;
    }
}
