using System.Reflection;
using System.Security.Claims;
using Microsoft.Extensions.Options;
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Auth;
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
        if (server.IsCloud)
        {
            throw AppException.Forbidden("backup.local_only", "Las copias locales se manejan solo en el servidor del local.");
        }
    }

    public static IEndpointRouteBuilder MapLanverexApi(this IEndpointRouteBuilder app)
    {
        var api = app.MapGroup("api/v1");

        // ---------- Instalación ----------
        // A cloud server asks for the setup code its operator was given; a local one does not.
        api.MapGet("setup", async (SetupService setup, IOptions<ServerOptions> server, CancellationToken ct) =>
            await setup.GetStatusAsync(ct) with { RequiresSetupCode = server.Value.IsCloud });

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
            if (server.Value.IsCloud)
            {
                code.Consume();
            }

            return Results.NoContent();
        }).RequireRateLimiting("auth");

        api.MapGet("info", async (IModuleGate modules, LicenseService licenses, IOptions<ServerOptions> server,
            ServerIdentity identity, CancellationToken ct) =>
        {
            var (name, serverId) = await identity.GetAsync(ct);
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
        // Brand files live under the server base, not under api/v1.
        app.MapGet("brand/{file}", (string file, IBrandProvider brand) =>
            brand.ResolveAsset(file) is { } path ? Results.File(path) : Results.NotFound());

        // ---------- Autenticación ----------
        api.MapGet("auth/users", (AuthService auth, CancellationToken ct) => auth.GetLoginUsersAsync(false, ct))
            .RequireRateLimiting("auth-users");

        api.MapPost("auth/pin", async (PinLoginRequest request, AuthService auth, TerminalAdmission terminals, CancellationToken ct) =>
        {
            var session = await auth.LoginWithPinAsync(request, ct);
            // The device takes a terminal seat only once its user is in.
            terminals.Admit(request.Platform, request.DeviceId, request.Terminal);
            return session;
        }).RequireRateLimiting("auth");

        api.MapPost("auth/fingerprint", async (FingerprintLoginRequest request, AuthService auth, TerminalAdmission terminals, CancellationToken ct) =>
        {
            var session = await auth.LoginWithFingerprintAsync(request, ct);
            terminals.Admit(request.Platform, request.DeviceId, request.Terminal);
            return session;
        }).RequireRateLimiting("auth");

        // Logging out frees the device's terminal seat; the token simply expires.
        api.MapPost("auth/logout", (LogoutRequest request, TerminalAdmission terminals) =>
        {
            terminals.Release(request.Platform, request.DeviceId, request.Terminal);
            return Results.NoContent();
        }).RequireAuthorization();

        api.MapPost("auth/supervisor", async (SupervisorAuthorizationRequest request, ClaimsPrincipal user, ActorResolver actors,
            SupervisorAuthorizationService supervisors, CancellationToken ct) =>
            await supervisors.AuthorizeAsync(await actors.ResolveAsync(user, ct), request, ct))
            .RequireAuthorization().RequireRateLimiting("auth");

        return app;
    }
}
