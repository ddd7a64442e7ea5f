/*
 * Registers the HTTP routes for license management, cloud and local backups, and Caja and server
 * updates. Most handlers check access themselves through RequireAdminOrNewAsync. Outside cloud
 * mode, that check lets anonymous callers through as long as no user exists yet. Otherwise it
 * demands a signed-in user with a permission. A few routes instead use RequireAuthorization and
 * check the permission directly, so they never get that setup bypass. Restores schedule a process
 * restart shortly after responding, and license changes, recovery key views and server updates are
 * written to the audit log.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Server.Api;
using Lanverex.Server.Auth;
using Lanverex.Server.Hosting;

namespace Lanverex.Server.Licensing;

/// <summary>
/// Superficie de licencia, copias de seguridad y actualizaciones. Fuera de la nube, la licencia,
/// el certificado y las copias quedan abiertos mientras no exista ningún usuario (instalación).
/// La subida de copias exige permiso de copia y la actualización del servidor, permiso de
/// gestión de configuración.
/// </summary>
public static class LicenseEndpoints
{
    /// <summary>
    /// setupOpen is read once, when the routes are mapped, and captured by every handler below; it
    /// is true only when the server is not in cloud mode.
    /// </summary>
    public static IEndpointRouteBuilder MapLicenseApi(this IEndpointRouteBuilder app)
    {
        // Fuera de la nube, el asistente de primer uso puede operar sin sesión mientras no exista
        // ningún usuario.
        var setupOpen = !app.ServiceProvider.GetRequiredService<IOptions<ServerOptions>>().Value.IsCloud;

        // ----- Licencia (visible para todos) -----
        app.MapGet("api/v1/license", (LicenseService licenses) => licenses.Status());

        // There is no RequireAuthorization on this route, so anonymous requests reach the handler
        // and RequireAdminOrNewAsync decides whether to let them through.
        app.MapPost(
            "api/v1/license/activate",
            async (
                ActivateLicenseRequest r,
                HttpContext http,
                ClaimsPrincipal u,
                ActorResolver a,
                IUserRepository users,
                LicenseService licenses,
                CancellationToken ct
            ) =>
            {
                await RequireAdminOrNewAsync(u, a, users, ct, allowNew: setupOpen);
                var status = await licenses.ActivateAsync(r.LicenseKey, ct);
                // The audit entry is written only after ActivateAsync returns, so a failed
                // activation leaves no record.
                await ServerAudit.WriteAsync(http, "license.changed", "Activación con clave de licencia");
                return status;
            }
        );
        app.MapGet(
            "api/v1/license/request-code",
            async (string? key, ClaimsPrincipal u, ActorResolver a, IUserRepository users, LicenseService licenses, CancellationToken ct) =>
            {
                await RequireAdminOrNewAsync(u, a, users, ct, allowNew: setupOpen);
                // key comes from the query string, may be absent, and is passed to RequestCode
                // unchanged.
                return new LicenseRequestCodeDto(licenses.RequestCode(key));
            }
        );
        app.MapPost(
            "api/v1/license/token",
            async (LoadLicenseTokenRequest r, HttpContext http, ClaimsPrincipal u, ActorResolver a, IUserRepository users, LicenseService licenses, CancellationToken ct) =>
            {
                await RequireAdminOrNewAsync(u, a, users, ct, allowNew: setupOpen);
                // This is the offline path: the token is loaded synchronously, without the
                // cancellation token, and audited under the same event as an online activation.
                var status = licenses.LoadToken(r.Token);
                await ServerAudit.WriteAsync(http, "license.changed", "Licencia cargada sin conexión");
                return status;
            }
        );
        app.MapPost(
            "api/v1/license/sync",
            async (
            ClaimsPrincipal u,
            ActorResolver a,
            IUserRepository users,
            LicenseService licenses,
            TerminalAdmission terminals,
            BrandPackageInstaller brands,
            CancellationToken ct
        ) =>
            {
                await RequireAdminOrNewAsync(u, a, users, ct, allowNew: setupOpen);
                // The sync reports how many terminals were seen within the activity window, so
                // idle terminals past twelve hours are not counted.
                var response = await licenses.SyncAsync(terminals.ActiveCount, ct);
                // This runs after SyncAsync because it consumes that response, and the status
                // returned next is read afterward so it reflects the sync.
                await brands.ApplyAsync(response, ct);
                return licenses.Status();
            }
        );
        app.MapGet(
            "api/v1/license/certificate",
            async (ClaimsPrincipal u, ActorResolver a, IUserRepository users, LicenseService licenses, IBrandProvider brand, CancellationToken ct) =>
            {
                await RequireAdminOrNewAsync(u, a, users, ct, allowNew: setupOpen);
                var payload = brand.Current;
                var pdf = licenses.Certificate(payload, ApiEndpoints.ServerVersion);
                // The file name uses the server's local date in yyyyMMdd form, not UTC.
                return Results.File(pdf, "application/pdf", $"certificado-licencia-{DateTime.Now:yyyyMMdd}.pdf");
            }
        );

        // ----- Copia fuera de sitio en la nube -----
        app.MapGet(
            "api/v1/cloud-backups/status",
            async (ClaimsPrincipal u, ActorResolver a, IUserRepository users, CloudBackupService cloud, CancellationToken ct) =>
            {
                // Unlike the other cloud backup routes, status requires backup.run instead of the
                // default settings.manage.
                await RequireAdminOrNewAsync(u, a, users, ct, "backup.run", allowNew: setupOpen);
                return cloud.Status();
            }
        );
        app.MapGet(
            "api/v1/cloud-backups",
            async (ClaimsPrincipal u, ActorResolver a, IUserRepository users, CloudBackupService cloud, CancellationToken ct) =>
            {
                await RequireAdminOrNewAsync(u, a, users, ct, allowNew: setupOpen);
                return await cloud.ListAsync(ct);
            }
        );
        app.MapPost(
            "api/v1/cloud-backups/upload",
            async (ClaimsPrincipal u, ActorResolver a, CloudBackupService cloud, CancellationToken ct) =>
            {
                (await a.ResolveAsync(u, ct)).Require("backup.run");
                // This needs an authenticated session and backup.run, with no setup bypass, so it
                // cannot run before the first user exists.
                return await cloud.BackupNowAsync(ct);
            }
        ).RequireAuthorization();
        app.MapGet(
            "api/v1/cloud-backups/recovery-key",
            async (HttpContext http, ClaimsPrincipal u, ActorResolver a, CloudBackupService cloud, CancellationToken ct) =>
            {
                (await a.ResolveAsync(u, ct)).Require("settings.manage");
                // Each viewing of the recovery key is audited, with no detail, before the key is
                // returned.
                await ServerAudit.WriteAsync(http, "backup.recovery_key_viewed", null);
                return new RecoveryKeyDto(cloud.RecoveryKey());
            }
        ).RequireAuthorization();
        app.MapPost(
            "api/v1/cloud-backups/{id:guid}/restore",
            async (
                Guid id,
                RestoreCloudBackupRequest r,
                ClaimsPrincipal u,
                ActorResolver a,
                IUserRepository users,
                CloudBackupService cloud,
                IHostApplicationLifetime lifetime,
                CancellationToken ct
            ) =>
            {
                await RequireAdminOrNewAsync(u, a, users, ct, allowNew: setupOpen);
                var result = await cloud.RestoreAsync(id, r.RecoveryKey, r.RestoreCode, ct);
                // The restart is scheduled only if RestoreAsync returns; if it throws, the server
                // keeps running. The result is sent back while the restart waits its two seconds.
                RestartSoon(lifetime);
                return result;
            }
        );

        // ----- Copias locales (sin internet) -----
        app.MapGet(
            "api/v1/backup/files",
            async (ClaimsPrincipal u, ActorResolver a, IUserRepository users, FileRestoreService files, CancellationToken ct) =>
            {
                await RequireAdminOrNewAsync(u, a, users, ct, allowNew: setupOpen);
                // This runs after the access check, with the options read from the root service
                // provider on every request.
                ApiEndpoints.RequireLocalBackupFolders(
                    app.ServiceProvider.GetRequiredService<IOptions<ServerOptions>>().Value);
                return await files.ListAsync(ct);
            }
        );
        app.MapPost(
            "api/v1/backup/files/restore",
            async (
                RestoreLocalBackupRequest r,
                ClaimsPrincipal u,
                ActorResolver a,
                IUserRepository users,
                FileRestoreService files,
                IHostApplicationLifetime lifetime,
                CancellationToken ct
            ) =>
            {
                await RequireAdminOrNewAsync(u, a, users, ct, allowNew: setupOpen);
                ApiEndpoints.RequireLocalBackupFolders(
                    app.ServiceProvider.GetRequiredService<IOptions<ServerOptions>>().Value);
                var result = await files.RestoreAsync(r, ct);
                RestartSoon(lifetime);
                return result;
            }
        );

        // ----- Actualizaciones de la Caja (anónimas) -----
        app.MapGet(
            "api/v1/updates/caja",
            async (HttpContext http, UpdateService s, string? plataforma, CancellationToken ct) =>
            {
                // La Caja de Android pide la actualización con `?plataforma=android`; las demás
                // reciben el instalador de Windows.
                var fuente = $"{http.Request.Scheme}://{http.Request.Host}/";
                // The base URL is rebuilt from the incoming request's scheme and host, so the
                // download links point back at whatever address the client used to reach the
                // server.
                var resultado = string.Equals(plataforma, "android", StringComparison.OrdinalIgnoreCase)
                    ? await s.AndroidReleaseAsync(fuente + "api/v1/updates/caja/apk", ct)
                    : await s.AppReleaseAsync(fuente + "api/v1/updates/caja/setup", ct);
                // A null release means there is nothing to offer and is answered with 204 rather
                // than an error.
                return resultado is null ? Results.NoContent() : Results.Ok(resultado);
            }
        );
        // Range processing lets clients resume or split the download, and ExcludeFromDescription
        // keeps the route out of generated API descriptions.
        app.MapGet(
            "api/v1/updates/caja/apk",
            async (UpdateService s, CancellationToken ct) =>
                await s.LocalApkAsync(ct) is { } apk
                    ? Results.File(apk, "application/vnd.android.package-archive", Path.GetFileName(apk), enableRangeProcessing: true)
                    : Results.NotFound()
        ).ExcludeFromDescription();

        // El instalador de Windows de la Caja, si está disponible en el servidor; si no, el mismo
        // 404 que el del APK.
        app.MapGet(
            "api/v1/updates/caja/setup",
            (UpdateService s) => s.LocalSetupPath is { } exe
                ? Results.File(exe, "application/octet-stream", Path.GetFileName(exe), enableRangeProcessing: true)
                : Results.NotFound()
        ).ExcludeFromDescription();

        // Las actualizaciones del servidor exigen sesión y permiso de gestión de configuración.
        var admin = app.MapGroup("").RequireAuthorization();
        // Routes in this group are rejected by the authorization middleware before the handler
        // runs when there is no session; the handler then also requires settings.manage.
        admin.MapGet(
            "api/v1/updates/server",
            async (ClaimsPrincipal u, ActorResolver a, UpdateService s, CancellationToken ct) =>
            {
                (await a.ResolveAsync(u, ct)).Require("settings.manage");
                return s.Status();
            }
        );
        admin.MapPost(
            "api/v1/updates/server/check",
            async (ClaimsPrincipal u, ActorResolver a, UpdateService s, CancellationToken ct) =>
            {
                (await a.ResolveAsync(u, ct)).Require("settings.manage");
                return await s.CheckAsync(ct);
            }
        );
        admin.MapPost(
            "api/v1/updates/server/apply",
            async (HttpContext http, ClaimsPrincipal u, ActorResolver a, UpdateService s, CancellationToken ct) =>
            {
                (await a.ResolveAsync(u, ct)).Require("settings.manage");
                // The audit records the version reported as available before ApplyAsync runs, so
                // the entry exists even if applying fails.
                await ServerAudit.WriteAsync(http, "system.update_applied", s.Status().AvailableVersion);
                return await s.ApplyAsync(ct);
            }
        );

        // Returns the same builder so calls can be chained.
        return app;
    }

    /// <summary>
    /// Reinicia el servidor dos segundos después de responder, para que la respuesta llegue a
    /// quien lo pidió. Como servicio de Windows sale con el código 3; fuera de él detiene la
    /// aplicación.
    /// </summary>
    private static void RestartSoon(IHostApplicationLifetime lifetime)
    {
        // This is fire-and-forget with CancellationToken.None, so the restart is not tied to the
        // request that triggered it, and the returned task is discarded.
        _ = Task.Run(
            async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
                if (WindowsServiceHelpers.IsWindowsService())
                {
                    // Exit code 3 ends the process immediately instead of going through the host's
                    // graceful shutdown.
                    Environment.Exit(3);
                }
                else
                {
                    // Outside a Windows service this only stops the host; nothing here starts it
                    // again.
                    lifetime.StopApplication();
                }
            },
            CancellationToken.None
        );
    }

    /// <summary>
    /// permission defaults to settings.manage and allowNew to true, but every caller in this file
    /// passes allowNew as setupOpen, so in cloud mode the user check always runs.
    /// </summary>
    private static async Task RequireAdminOrNewAsync(
        ClaimsPrincipal user,
        ActorResolver actors,
        IUserRepository users,
        CancellationToken ct,
        string permission = "settings.manage",
        bool allowNew = true
    )
    {
        // Mientras no exista ningún usuario la operación queda abierta (instalación), salvo que
        // allowNew lo impida.
        if (allowNew && !await users.AnyAsync(ct))
            return;

        // This is checked before resolving the actor, so anonymous callers get 401 auth.required
        // instead of a permission failure. A missing Identity counts as unauthenticated.
        if (user.Identity?.IsAuthenticated != true)
            throw AppException.Unauthorized("auth.required", "Inicie sesión como administrador para esta acción.");

        (await actors.ResolveAsync(user, ct)).Require(permission);
    }
}
