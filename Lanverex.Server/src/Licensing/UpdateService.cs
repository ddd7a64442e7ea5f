/*
 * Keeps this server and its tills supplied with updates from the panel. CheckAsync asks the panel
 * for a manifest, downloads each setup into a per-kind subfolder with a .json record beside it,
 * and replaces the shared status. ApplyAsync writes a pending-install note and starts the server
 * setup. After the restart, ReportPendingInstallAsync compares versions and reports the outcome
 * until the panel accepts it. Till releases are served back from the same folders by
 * LocalReleaseAsync.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using Lanverex.Application;
using Lanverex.Contracts;
using Lanverex.Infrastructure;
using Lanverex.Server.Api;

namespace Lanverex.Server.Licensing;

/// <summary>
/// Updates published by the panel (<see cref="Lanverex.Licensing.PanelApiRoutes.Updates"/>): the
/// server's own installer and the till's (Windows setup, Android APK). A check downloads what is
/// newer into <c>actualizaciones</c> in the data folder and verifies its SHA-256; the tills then
/// take theirs from this server. Installing the server runs its setup, which exists only on Windows.
/// </summary>
public sealed class UpdateService(LicenseService licenses, IOptions<LanverexOptions> options, TimeProvider time,
    ILogger<UpdateService> logger)
{
    /// <summary>
    /// Guards the swap of _status in Set and its read in Status. Each status is an immutable
    /// record, so a reader gets one consistent snapshot.
    /// </summary>
    private readonly Lock _gate = new();
    private UpdateStatusDto _status = new(ApiEndpoints.ServerVersion, OperatingSystem.IsWindows(), null, null,
        "Sin revisar todavía.");
    /// <summary>
    /// Deadline for a mandatory server update, kept only in this instance. A check at noon makes it
    /// due at noon three days later, and a later check that finds a mandatory release sets it again
    /// from that check's time.
    /// </summary>
    private DateTime? _mandatoryDueUtc;

    /// <summary>Mandatory updates are applied this long after they were downloaded.</summary>
    private static readonly TimeSpan MandatoryGrace = TimeSpan.FromDays(3);

    private string Folder => Path.Combine(options.Value.ResolveDataDirectory(), "actualizaciones");

    /// <summary>
    /// ApplyAsync writes this just before the setup starts, and it is deleted only once the panel
    /// accepts the report. While it exists, InstallPending is true.
    /// </summary>
    private string PendingEventFile => Path.Combine(Folder, "instalacion-pendiente.json");

    public bool MandatoryPending => _status.Mandatory && _status.ReadyToApply;

    public bool InstallPending => File.Exists(PendingEventFile);

    public string? LocalSetupPath => Existing("caja", "*.exe");

    public UpdateStatusDto Status()
    {
        lock (_gate) return _status;
    }

    /// <summary>Asks the panel for the latest releases and downloads what is newer than what is here.</summary>
    public async Task<UpdateStatusDto> CheckAsync(CancellationToken ct)
    {
        var now = time.GetUtcNow().UtcDateTime;
        if (!licenses.PanelConfigured)
        {
            return Set(_status with { LastCheckUtc = now, Message = "Esta instalación no tiene conexión configurada con el panel." });
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{Lanverex.Licensing.PanelApiRoutes.Updates}?version={Uri.EscapeDataString(ApiEndpoints.ServerVersion)}");
            licenses.Identify(request);
            using var response = await licenses.PanelHttp().SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                var error = await LicenseService.SafeErrorAsync(response, ct);
                return Set(_status with { LastCheckUtc = now, Message = error?.Message ?? $"El panel respondió {(int)response.StatusCode}." });
            }

            // A null body counts as an empty manifest: nothing is downloaded and the server is
            // reported as up to date.
            var manifest = await response.Content.ReadFromJsonAsync<UpdateManifest>(ct) ?? new UpdateManifest(null, null, null);
            // Till releases are fetched whatever their version; DownloadAsync alone skips a
            // version whose file already exists. The third item is passed as DownloadAsync's
            // extension.
            foreach (var (kind, release, pattern) in new[] { ("caja", manifest.Windows, ".exe"), ("android", manifest.Android, ".apk") })
            {
                if (release is not null)
                {
                    await DownloadAsync(kind, release, pattern, ct);
                }
            }

            var server = manifest.Server;
            if (server is null || !Newer(server.Version))
            {
                return Set(_status with { LastCheckUtc = now, AvailableVersion = null, ReadyToApply = false, Mandatory = false, Message = "El servidor está al día." });
            }

            // DownloadAsync throws on a failed request or a hash mismatch before any status
            // change. The catch below then keeps the previous AvailableVersion and ReadyToApply
            // and only updates the time and message.
            await DownloadAsync("servidor", server, ".exe", ct);
            _mandatoryDueUtc = server.Mandatory ? now + MandatoryGrace : null;
            // ReadyToApply follows the platform: off Windows the release is downloaded and
            // announced, but ApplyAsync refuses it.
            return Set(_status with
            {
                LastCheckUtc = now, AvailableVersion = server.Version, Notes = server.Notes, Mandatory = server.Mandatory,
                ReadyToApply = OperatingSystem.IsWindows(),
                Message = OperatingSystem.IsWindows() ? $"La versión {server.Version} está lista para instalar." : $"Hay una versión {server.Version}; se instala solo en Windows.",
            });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidDataException)
        {
            // Only network, timeout, JSON and hash-mismatch failures become a status message; any
            // other exception reaches the caller.
            logger.LogInformation("No se pudo revisar si hay actualizaciones: {Message}", ex.Message);
            return Set(_status with { LastCheckUtc = now, Message = "No se pudo revisar si hay actualizaciones: " + ex.Message });
        }
    }

    /// <summary>Runs the downloaded server setup; the setup stops this server and starts the new one.</summary>
    public Task<UpdateStatusDto> ApplyAsync(CancellationToken ct)
    {
        var setup = Existing("servidor", "*.exe");
        // CheckAsync sets ReadyToApply only on Windows, so off Windows the conflict message names
        // the platform instead.
        if (!OperatingSystem.IsWindows() || setup is null || !_status.ReadyToApply)
        {
            throw AppException.Conflict("update.not_ready", OperatingSystem.IsWindows()
                ? "No hay una actualización descargada para instalar."
                : "La actualización del servidor se instala solo en Windows.");
        }

        Directory.CreateDirectory(Folder);
        // The note is written before the setup starts, because the setup stops this process. It
        // records the target version and "installing" so the restarted server can judge the
        // outcome.
        File.WriteAllText(PendingEventFile, System.Text.Json.JsonSerializer.Serialize(
            new UpdateEventDto(_status.AvailableVersion, "installing", ApiEndpoints.ServerVersion, null, time.GetUtcNow().UtcDateTime)));
        Process.Start(new ProcessStartInfo(setup, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART") { UseShellExecute = false });
        return Task.FromResult(Set(_status with { InProgress = true, Message = "Instalando la actualización; el servidor se reiniciará." }));
    }

    /// <summary>A mandatory update whose grace ran out is installed without waiting for anyone.</summary>
    public async Task ApplyMandatoryIfDueAsync(CancellationToken ct)
    {
        // InProgress keeps a second run from starting while a setup is going. A null deadline
        // means no check in this instance has found a mandatory release.
        if (MandatoryPending && !_status.InProgress && _mandatoryDueUtc is { } due && time.GetUtcNow().UtcDateTime >= due)
        {
            await ApplyAsync(ct);
        }
    }

    /// <summary>
    /// After an install, tells the panel how it went (the version now running against the one the
    /// setup was for); the note stays until the panel took it.
    /// </summary>
    public async Task ReportPendingInstallAsync(CancellationToken ct)
    {
        if (!InstallPending || !licenses.PanelConfigured)
        {
            return;
        }

        try
        {
            var pending = System.Text.Json.JsonSerializer.Deserialize<UpdateEventDto>(await File.ReadAllTextAsync(PendingEventFile, ct))!;
            // Success is judged only by the running version. A note for 2.1.0 read by a server
            // running 2.1.0 is reported as installed; anything else is reported as failed, naming
            // the version still running.
            var done = pending.Version == ApiEndpoints.ServerVersion;
            var report = pending with
            {
                Event = done ? "installed" : "failed",
                Error = done ? null : $"Sigue corriendo la versión {ApiEndpoints.ServerVersion}.",
                OccurredUtc = time.GetUtcNow().UtcDateTime,
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, Lanverex.Licensing.PanelApiRoutes.Updates + "/events") { Content = JsonContent.Create(report) };
            licenses.Identify(request);
            using var response = await licenses.PanelHttp().SendAsync(request, ct);
            // The note is deleted only on a successful reply. After a refusal or a caught
            // exception it stays, and the next call sends it again.
            if (response.IsSuccessStatusCode)
            {
                File.Delete(PendingEventFile);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or System.Text.Json.JsonException)
        {
            logger.LogDebug("El reporte de la instalación queda pendiente: {Message}", ex.Message);
        }
    }

    /// <summary>Server setups of a version not newer than the one running were installed already, or are of no use.</summary>
    public void CleanUpOldSetups()
    {
        var folder = Path.Combine(Folder, "servidor");
        if (!Directory.Exists(folder))
        {
            return;
        }

        foreach (var setup in Directory.GetFiles(folder, "*.exe"))
        {
            try
            {
                // A setup with no .json record, or whose record names a version not newer than the
                // running one, is deleted with its record. With 2.1.0 running, the installed 2.1.0
                // setup goes. A record that fails to parse leaves both files for the next run.
                var release = File.Exists(setup + ".json")
                    ? System.Text.Json.JsonSerializer.Deserialize<PosReleaseDto>(File.ReadAllText(setup + ".json"))
                    : null;
                if (release is null || !Newer(release.Version))
                {
                    File.Delete(setup);
                    File.Delete(setup + ".json");
                }
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException) { }
        }
    }

    /// <summary>The till's Windows release this server holds, with the address it is downloaded at here.</summary>
    public Task<PosReleaseDto?> AppReleaseAsync(string url, CancellationToken ct) => LocalReleaseAsync("caja", "*.exe", url, ct);

    public Task<PosReleaseDto?> AndroidReleaseAsync(string url, CancellationToken ct) => LocalReleaseAsync("android", "*.apk", url, ct);

    public Task<string?> LocalApkAsync(CancellationToken ct) => Task.FromResult(Existing("android", "*.apk"));

    /// <summary>
    /// Hashes the file on every call, so the digest matches what is on disk. Without a .json
    /// record, the version falls back to the file name, e.g. "lanverex-caja-2.1.0", and the date to
    /// the file's write time.
    /// </summary>
    private async Task<PosReleaseDto?> LocalReleaseAsync(string kind, string pattern, string url, CancellationToken ct)
    {
        var file = Existing(kind, pattern);
        if (file is null)
        {
            return null;
        }

        var info = new FileInfo(file);
        await using var stream = info.OpenRead();
        var sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
        var meta = File.Exists(file + ".json")
            ? System.Text.Json.JsonSerializer.Deserialize<PosReleaseDto>(await File.ReadAllTextAsync(file + ".json", ct))
            : null;
        return new PosReleaseDto(meta?.Version ?? Path.GetFileNameWithoutExtension(file), url, sha, info.Length, meta?.Notes,
            meta?.PublishedUtc ?? info.LastWriteTimeUtc, meta?.Mandatory ?? false);
    }

    private async Task DownloadAsync(string kind, PosReleaseDto release, string extension, CancellationToken ct)
    {
        var folder = Path.Combine(Folder, kind);
        // For kind "caja" and version 2.1.0 the target is lanverex-caja-2.1.0.exe. An existing
        // file of that name, or a release without a URL, means nothing to do.
        var target = Path.Combine(folder, $"lanverex-{kind}-{release.Version}{extension}");
        if (File.Exists(target) || release.Url is null)
        {
            return;
        }

        Directory.CreateDirectory(folder);
        // The body goes to a .descarga file first. The final name appears only by the move at the
        // end, after the hash check.
        var partial = target + ".descarga";
        using (var response = await licenses.PanelTransferHttp().GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(partial);
            await response.Content.CopyToAsync(file, ct);
        }

        await using (var check = File.OpenRead(partial))
        {
            // A release without Sha256 is accepted unchecked; the comparison ignores hex case.
            var sha = Convert.ToHexString(await SHA256.HashDataAsync(check, ct));
            if (release.Sha256 is not null && !sha.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                check.Close();
                File.Delete(partial);
                throw new InvalidDataException($"La descarga de la versión {release.Version} no coincide con su huella.");
            }
        }

        // Only one release of each kind is kept: the new one replaces the old.
        foreach (var old in Directory.GetFiles(folder))
        {
            File.Delete(old);
        }

        File.Move(partial, target);
        await File.WriteAllTextAsync(target + ".json", System.Text.Json.JsonSerializer.Serialize(release), ct);
    }

    private string? Existing(string kind, string pattern)
    {
        var folder = Path.Combine(Folder, kind);
        return Directory.Exists(folder) ? Directory.GetFiles(folder, pattern).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault() : null;
    }

    /// <summary>
    /// System.Version compares numerically, so 2.10.0 is newer than 2.9.1. "2.1.0-beta" does not
    /// parse and counts as not newer.
    /// </summary>
    private static bool Newer(string version) =>
        Version.TryParse(version, out var offered) && Version.TryParse(ApiEndpoints.ServerVersion, out var mine) && offered > mine;

    private UpdateStatusDto Set(UpdateStatusDto status)
    {
        lock (_gate) return _status = status;
    }

    /// <summary>What the panel publishes: the server's release and the till's, per platform.</summary>
    private sealed record UpdateManifest(PosReleaseDto? Server, PosReleaseDto? Windows, PosReleaseDto? Android);
}
