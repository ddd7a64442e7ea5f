using System.Security.Claims;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Admin;
using Lanverex.Application.Auth;
using Lanverex.Application.Setup;
using Lanverex.Contracts;
using Lanverex.Domain.Enums;
using Lanverex.Server.Auth;
using Lanverex.Server.Licensing;
using Lanverex.Tunnel;

namespace Lanverex.Server.Hosting;

/// <summary>
/// Minimal HTTP surface: setup, login, users and brand theme.
/// </summary>
public static class Endpoints
{
    public static WebApplication MapLanverexEndpoints(this WebApplication app)
    {
        // ---- Setup (open, must run before any business use) ----
        app.MapGet("/api/setup/status", async (
            SetupService setup,
            IOptions<ServerOptions> opts,
            CancellationToken ct) =>
        {
            var pending = await setup.IsPendingAsync(ct);
            // The second field is true only when Site is non-null and IsConfigured is set.
            return new SetupStatusDto(
                opts.Value.Mode,
                opts.Value.Site is { IsConfigured: true },
                pending,
                opts.Value.ServerApiUrl);
        });

        app.MapPost("/api/setup", async (
            HttpContext http,
            SetupRequest req,
            SetupService setup,
            LicenseService licenses,
            BrandPackageInstaller brandInstaller,
            ILoggerFactory loggerFactory,
            IOptions<ServerOptions> opts,
            CloudSetupCode setupCode,
            CancellationToken ct) =>
        {
            var logger = loggerFactory.CreateLogger("lanverex.setup");

            // 0) First-run setup code (cloud/tunnel only). Constant-time
            //    compare inside CloudSetupCode; "pending state" only.
            var presentedCode = GetPresentedSetupCode(http);
            // This check runs before licensing and initialization, so a missing or wrong code
            // reaches neither.
            if (!setupCode.Matches(presentedCode ?? ""))
            {
                // The remote address is logged as an empty string when the connection has none.
                logger.LogWarning(
                    "Setup rejected: invalid or missing setup code (remote={Remote})",
                    http.Connection.RemoteIpAddress?.ToString() ?? "");
                return ServerErrors.ToResult(new InvalidOperationException(
                    "setup_code_required: el código de configuración es inválido o falta"));
            }

            // Only whether a license key is present is logged, never the key itself.
            logger.LogInformation("Setup begin: site={Code} license?={HasKey}",
                req.SiteCode, !string.IsNullOrWhiteSpace(req.LicenseKey));

            // 1) License FIRST (cloud control-plane activation, or stub in
            //    Local/dev). A rejected key must not consume the one-shot
            //    setup.
            var license = await licenses.ActivateAsync(req, ct);
            if (!license.Succeeded)
            {
                logger.LogWarning("License activation rejected for {Code}", req.SiteCode);
                // An empty or blank message from activation is replaced by the fixed
                // "license_rejected" code.
                return ServerErrors.ToResult(new InvalidOperationException(
                    string.IsNullOrWhiteSpace(license.Message) ? "license_rejected" : license.Message));
            }
            logger.LogInformation("License ok for {Code}: tier={Tier} customer={Customer}",
                req.SiteCode, license.Features.Tier, license.CustomerCode);

            // 2) Bootstrap store + organization + admin atomically.
            var s = await setup.InitializeAsync(req, ct);
            logger.LogInformation("Setup domain committed for {Code}", req.SiteCode);

            // 3) Brand + tier module packages (license-gated, no UPDATE_API_KEY).
            await brandInstaller.ApplyAsync(
                license.BrandCode,
                license.Features.Tier,
                license.PackageApiUrl,
                ct);
            // This line is reached only after ApplyAsync completes, and by then the step 2 commit
            // already stands.
            logger.LogInformation("Brand packages applied for {Code} brand={Brand}",
                req.SiteCode, license.BrandCode ?? "(stub)");

            logger.LogInformation("Setup complete for {Code}", req.SiteCode);
            // The tier is sent as its enum name, not its numeric value.
            return Results.Ok(new SetupResultDto(
                s.IsConfigured,
                license.CustomerCode,
                license.Features.Tier.ToString(),
                license.BrandCode,
                license.Features.CloudConnect));
        });

        // ---- Auth ----
        //
        // Real login screens are tenant/terminal-scoped: ALWAYS keep the
        // org+store filter (single source of truth: ITerminalGate).
        app.MapGet("/api/auth/users", async (
            HttpContext http,
            AuthService auth,
            ITerminalGate gate,
            CancellationToken ct) =>
        {
            // Organization and store come from the resolved terminal, not from caller input, so
            // the list is scoped to that terminal.
            var term = await gate.ResolveTerminalAsync(
                TerminalHeaders.GetTerminalId(http), ct);
            return await auth.LoginUsersAsync(term.OrganizationId, term.StoreId, ct);
        });

        app.MapPost("/api/auth/login/pin", async (
            PinLoginRequest req,
            AuthService auth,
            TerminalAdmission admission,
            CancellationToken ct) =>
        {
            // Organization and store come from admitting the request's terminal id, so a PIN is
            // checked only against that terminal's store.
            var gate = await admission.AdmitAsync(req.TerminalId, ct);
            return await auth.LoginByPinAsync(
                req, gate.OrganizationId, gate.StoreId, ct);
        });

        app.MapPost("/api/auth/login/fingerprint", async (
            FingerprintLoginRequest req,
            AuthService auth,
            TerminalAdmission admission,
            CancellationToken ct) =>
        {
            var gate = await admission.AdmitAsync(req.TerminalId, ct);
            return await auth.LoginByFingerprintAsync(
                req, gate.OrganizationId, gate.StoreId, ct);
        });

        app.MapPost("/api/auth/logout", (
            LogoutRequest req,
            TerminalAdmission admission) =>
        {
            return Results.NoContent();
        });

        // ---- Supervisor authorization (cloud, ADMIN/SUPERVISOR) ----
        app.MapPost("/api/auth/authorize-supervisor", async (
            SupervisorAuthorizationRequest req,
            ClaimsPrincipal user,
            ActorResolver actors,
            SupervisorAuthorizationService svc,
            CancellationToken ct) =>
        {
            // The organization comes from the authenticated actor, never from the request body.
            var actor = await actors.ResolveAsync(user, ct);
            return await svc.AuthorizeAsync(
                actor.OrganizationId, req, user, ct);
        });

        // ---- Users catalog (ADMIN only; hashFingerprint omitted on read) ----
        app.MapGet("/api/users", async (
            ClaimsPrincipal user,
            ActorResolver actors,
            AdminService admin,
            CancellationToken ct) =>
        {
            // The listed organization is the caller's own, as resolved from the principal.
            var actor = await actors.ResolveAsync(user, ct);
            return await admin.ListUsersAsync(actor.OrganizationId, user, ct);
        });

        // ---- Brand theme: open static launch theme (browser login page) ----
        app.MapGet("/api/brand", (IBrandProvider brand) => brand.GetCurrent());

        return app;
    }

    /// <summary>
    /// Presented setup code, in precedence order:
    /// 1) X-Lanverex-Setup-Code HTTP header (forwarded by the tunnel),
    /// 2) X-Lanverex-For "&lt;code&gt;|&lt;lanverexUrl&gt;" tunnel projection.
    /// Null when none (a code-protected boot then fails closed).
    /// </summary>
    private static string? GetPresentedSetupCode(HttpContext http)
    {
        var header = http.Request.Headers[ReverseTunnelRpc.SetupCodeHeader.ToString()].ToString();
        // The dedicated header wins, and the X-Lanverex-For value is read only when that header is
        // missing or blank.
        if (!string.IsNullOrWhiteSpace(header)) return header;

        var forHeader = http.Request.Headers[ReverseTunnelRpc.LanverexForHeader.ToString()].ToString();
        if (!string.IsNullOrWhiteSpace(forHeader))
        {
            var idx = forHeader.IndexOf('|');
            // Only the text before the first '|' counts as the code, trimmed, so "ab12 | <url>"
            // yields "ab12"; a value without '|' is taken whole.
            var code = (idx >= 0 ? forHeader[..idx] : forHeader).Trim();
            // A blank code part such as "|<url>" falls through to null, so no empty code is ever
            // presented.
            if (!string.IsNullOrWhiteSpace(code)) return code;
        }

        return null;
    }
}
