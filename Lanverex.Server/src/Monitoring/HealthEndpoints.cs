/*
 * Maps the operator's health, diagnostics, owner-alert, campaign and remote-dashboard routes under
 * one api/v1 group. Every handler first turns the caller's claims into an Actor through
 * ResolveActorAsync. Some handlers then check permission names themselves before calling
 * HealthMonitor, LicenseService or RemoteDashboardService. Others pass the Actor straight to the
 * owning service. The diagnostics route assembles a zip in memory from the health snapshot,
 * licence status and log files, and audits the export.
 */
using System.IO.Compression;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Lanverex.Application;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Infrastructure;
using Lanverex.Server.Api;
using Lanverex.Server.Auth;
using Lanverex.Server.Licensing;

namespace Lanverex.Server.Monitoring;

/// <summary>
/// The local health dashboard API — running status, backup health and recent
/// errors for the operator, plus the on-demand restore test, owner alerts,
/// campaigns and the remote dashboard settings. All routes require authorization.
/// </summary>
public static class HealthEndpoints
{
    public static IEndpointRouteBuilder MapHealthApi(this IEndpointRouteBuilder app)
    {
        // Every route below shares this prefix and this group's authorization requirement, so none
        // of them repeats it.
        var g = app.MapGroup("api/v1").RequireAuthorization();
        g.MapGet("system/health", async (ClaimsPrincipal u, ActorResolver actors, HealthMonitor monitor, CancellationToken ct) =>
        {
            var actor = await ResolveActorAsync(u, actors, ct);
            // settings.manage or reports.view; without settings.manage the recent errors are emptied.
            if (!actor.Has("settings.manage")) actor.Require("reports.view");
            var h = monitor.Get();
            // The same condition as the permission check above is evaluated again here to decide
            // whether errors are hidden.
            bool degraded = !actor.Has("settings.manage");
            // The with expression builds a changed copy for this response only, leaving the
            // snapshot returned by monitor.Get() as it was.
            if (degraded) h = h with { LastErrors = Array.Empty<ErrorSampleDto>() };
            return h;
        });

        g.MapPost("system/health/restore-test", async (ClaimsPrincipal u, ActorResolver actors, HealthMonitor monitor, CancellationToken ct) =>
        {
            (await ResolveActorAsync(u, actors, ct)).Require("settings.manage");
            // Only settings.manage may trigger this, unlike the read-only health view, which also
            // accepts reports.view.
            return await monitor.RunRestoreTestAsync(ct);
        });

        // The support file (IOnboardingClient.GetDiagnosticsAsync): the health snapshot with its
        // errors, the licence status and the server's logs, in one zip.
        g.MapGet("diagnostics", async (HttpContext http, ClaimsPrincipal u, ActorResolver actors, HealthMonitor monitor,
            LicenseService licenses, IOptions<LanverexOptions> options, CancellationToken ct) =>
        {
            (await ResolveActorAsync(u, actors, ct)).Require("settings.manage");
            // The whole archive is built in memory, so its size grows with the total size of the
            // log files.
            using var buffer = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. The archive's
            // central directory is only written on that disposal, so the bytes are read after this
            // block ends.
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            {
                // Each entry stream is closed before the next entry is created, because a
                // ZipArchive in Create mode writes entries one after another.
                await using (var entry = zip.CreateEntry("estado.json").Open())
                    await JsonSerializer.SerializeAsync(entry, new { Version = ApiEndpoints.ServerVersion, Health = monitor.Get(), License = licenses.Status() }, JsonSerializerOptions.Web, ct);
                var logs = options.Value.ResolveLogsDirectory();
                // A missing logs directory yields a zip with only estado.json. Only files directly
                // in the directory are included, not subfolders.
                foreach (var file in Directory.Exists(logs) ? Directory.EnumerateFiles(logs) : [])
                {
                    // Sharing ReadWrite and Delete lets a log that is still being written or
                    // rotated be copied without blocking the logger.
                    await using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    // Entries are named by file name alone under logs/, since all files come from
                    // a single directory.
                    await using var target = zip.CreateEntry("logs/" + Path.GetFileName(file)).Open();
                    await source.CopyToAsync(target, ct);
                }
            }
            // The audit entry is written only after the archive is complete, so an exception while
            // building the zip leaves no audit record.
            await ServerAudit.WriteAsync(http, AuditActions.DiagnosticsExported, "");
            // The download name uses the server's local time to the minute, so two exports within
            // the same minute get the same name.
            return Results.File(buffer.ToArray(), "application/zip", $"diagnostico-{DateTime.Now:yyyyMMdd-HHmm}.zip");
        });

        // Owner alerts.
        g.MapGet("messaging/owner-alerts", async (ClaimsPrincipal u, ActorResolver actors, OwnerAlertService s, CancellationToken ct) =>
        {
            var actor = await ResolveActorAsync(u, actors, ct);
            // No permission is checked here; the Actor is handed to the service as is.
            return await s.GetAsync(actor, ct);
        });
        g.MapPut("messaging/owner-alerts", async (OwnerAlertsDto r, ClaimsPrincipal u, ActorResolver actors, OwnerAlertService s, CancellationToken ct) =>
        {
            var actor = await ResolveActorAsync(u, actors, ct);
            return await s.SaveAsync(actor, r, ct);
        });
        // A test alert through the configured channels.
        g.MapPost("messaging/owner-alerts/test", async (ClaimsPrincipal u, ActorResolver actors, OwnerAlertService s, CancellationToken ct) =>
        {
            var actor = await ResolveActorAsync(u, actors, ct);
            return await s.TestAsync(actor, ct);
        });

        // Campaigns.
        g.MapGet("campaigns", async (ClaimsPrincipal u, ActorResolver actors, CampaignService s, CancellationToken ct) =>
        {
            var actor = await ResolveActorAsync(u, actors, ct);
            return await s.GetAsync(actor, ct);
        });
        g.MapGet("campaigns/preview", async (CampaignChannelKind channel, CampaignAudienceKind audience, int? days, ClaimsPrincipal u, ActorResolver actors, CampaignService s, CancellationToken ct) =>
        {
            var actor = await ResolveActorAsync(u, actors, ct);
            // When the days query value is omitted, the preview uses a 90-day window.
            return await s.PreviewAsync(actor, channel, audience, days ?? 90, ct);
        });
        g.MapPost("campaigns", async (SendCampaignRequest r, ClaimsPrincipal u, ActorResolver actors, CampaignService s, CancellationToken ct) =>
        {
            var actor = await ResolveActorAsync(u, actors, ct);
            return await s.SendAsync(actor, r, ct);
        });

        // Remote dashboard — reading needs reports.view.
        g.MapGet("system/remote-dashboard", async (ClaimsPrincipal u, ActorResolver actors, RemoteDashboardService s, CancellationToken ct) =>
        {
            (await ResolveActorAsync(u, actors, ct)).Require("reports.view");
            // Reading the settings is synchronous once the reports.view check has passed.
            return s.Get();
        });
        g.MapPut("system/remote-dashboard", async (SaveRemoteDashboardRequest r, ClaimsPrincipal u, ActorResolver actors, RemoteDashboardService s, CancellationToken ct) =>
        {
            // Saving, disabling and pushing do no permission check in this class and pass the
            // Actor to the service.
            var actor = await ResolveActorAsync(u, actors, ct);
            return await s.SaveAsync(actor, r, ct);
        });
        g.MapDelete("system/remote-dashboard", async (ClaimsPrincipal u, ActorResolver actors, RemoteDashboardService s, CancellationToken ct) =>
        {
            var actor = await ResolveActorAsync(u, actors, ct);
            return await s.DisableAsync(actor, ct);
        });
        g.MapPost("system/remote-dashboard/push", async (ClaimsPrincipal u, ActorResolver actors, RemoteDashboardService s, CancellationToken ct) =>
        {
            var actor = await ResolveActorAsync(u, actors, ct);
            return await s.PushNowAsync(actor, ct);
        });
        // Returning the builder lets callers chain further mappings.
        return app;
    }

    /// <summary>
    /// This is the single place where a ClaimsPrincipal becomes an Actor. It is internal so other
    /// endpoint classes in the server can share it.
    /// </summary>
    internal static Task<Actor> ResolveActorAsync(ClaimsPrincipal user, ActorResolver actors, CancellationToken ct)
        => actors.ResolveAsync(user, ct);
}
