using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Lanverex.Client;
using Lanverex.Contracts;

namespace Lanverex.App.Desktop;

/// <summary>
/// Actualización de la app de caja instalada con el instalador: descarga el setup de su versión
/// exacta, lo guarda en el perfil del cajero y, al instalar, cierra y reabre Lanverex sola.
/// </summary>
public sealed class InstallerAppUpdater : IAppUpdater
{
    /// <summary>
    /// Sin progreso en este tiempo, la descarga se da por colgada.
    /// </summary>
    private static readonly TimeSpan StallLimit = TimeSpan.FromMinutes(2);

    private IHttpClientFactory _http;
    /// <summary>
    /// This is set only by a completed download in CheckAsync. ApplyAndRestartAsync needs an
    /// earlier successful check on this same instance.
    /// </summary>
    private string? _setup;

    public InstallerAppUpdater(IHttpClientFactory http)
    {
        _http = http;
    }

    /// <summary>Carpeta de Lanverex, donde vive el archivo "unins000.exe" que deja el instalador.</summary>
    private static string InstallDir
        => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));

    /// <summary>
    /// Las cajas las instala el setup; este lo deja junto al desinstalador.
    /// </summary>
    private static bool InstalledWithSetup => File.Exists(Path.Combine(InstallDir, "unins000.exe"));

    /// <summary>El servidor está instalado en esta misma máquina ("Caja y servidor").</summary>
    private static bool IsServerMachine
        => File.Exists(Path.Combine(InstallDir, "servidor", "Lanverex.Server.exe"));

    /// <summary>Versión instalada. Se lee siempre fresca para detectar que ya se actualizó.</summary>
    private static string Current => AppInfo.Current.VersionString;

    /// <summary>Carpeta donde se guarda el instalador descargado de cada equipo.</summary>
    private static string DownloadDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Lanverex", "actualizaciones");

    public bool IsSupported => true;

    /// <summary>The till looks for its setup on the server from the start (AppUpdatePrompt).</summary>
    public bool ChecksOnStart => true;

    public async Task<UpdateStatusDto> CheckAsync(PosReleaseDto? serverRelease,
        CancellationToken ct = default, IProgress<int>? progress = null)
    {
        if (!InstalledWithSetup)
            return new UpdateStatusDto(Current, false, null, null,
                "Esta caja no se instaló con el instalador (modo desarrollo).");

        // This is checked after the setup check, so a development build never reports the
        // server-machine message.
        if (IsServerMachine)
            return new UpdateStatusDto(Current, false, null, null,
                "En este equipo la caja se actualiza junto con el servidor.");

        if (serverRelease == null || !SetupDownloader.IsValidVersion(serverRelease.Version))
            return new UpdateStatusDto(Current, true, null, DateTime.UtcNow,
                "El servidor no tiene el instalador de su versión. Actualice primero el servidor o pida ayuda a soporte.");

        // The download happens only when IsNewer puts the server version ahead of the installed
        // one. An equal version stops here.
        if (!SetupDownloader.IsNewer(serverRelease.Version, Current))
            return new UpdateStatusDto(Current, true, null, DateTime.UtcNow,
                "La caja está en la misma versión del servidor.");

        try
        {
            using var http = _http.CreateClient("InstallerAppUpdater");
            // The HttpClient default of 100 s could cut off a large installer on a slow link. The
            // stall limit below takes its place.
            http.Timeout = Timeout.InfiniteTimeSpan;
            // Runs before the download and keeps only the file for the target version. Otherwise a
            // later check would delete the setup being fetched.
            CleanUpOldSetups(serverRelease.Version);

            using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
            stall.CancelAfter(StallLimit);
            var watched = new Progress<int>(p =>
            {
                // Each progress report restarts the two-minute countdown. The limit therefore
                // measures time without progress, not total download time.
                stall.CancelAfter(StallLimit);
                progress?.Report(p);
            });

            try
            {
                _setup = await SetupDownloader.DownloadAsync(http, serverRelease, DownloadDir, watched, stall.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new IOException(
                    "la descarga dejó de avanzar. Revise la conexión con el servidor y vuelva a buscar la actualización");
            }

            var mandatory = serverRelease.Mandatory
                ? " Es obligatoria: instálela en cuanto termine la venta."
                : " Actualice cuando termine la venta.";
            return new UpdateStatusDto(Current, true, serverRelease.Version, DateTime.UtcNow,
                $"Versión {serverRelease.Version} lista para instalar.{mandatory}",
                true, serverRelease.Notes, Mandatory: serverRelease.Mandatory);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or InvalidDataException)
        {
            // InvalidDataException messages are shown as they are. Other errors get the download
            // prefix.
            return new UpdateStatusDto(Current, true, serverRelease.Version, DateTime.UtcNow,
                ex is InvalidDataException ? ex.Message : $"No se pudo descargar la actualización: {ex.Message}");
        }
    }

    public Task<string?> ApplyAndRestartAsync(CancellationToken ct = default)
    {
        // CleanUpOldSetups deletes setups of other versions, so the file can be gone by the time
        // it is applied.
        if (_setup == null || !File.Exists(_setup))
            return Task.FromResult<string?>("El instalador descargado ya no está. Vuelva a buscar la actualización.");

        try
        {
            // /LOG deja un registro propio del instalador para saber qué hizo si no abrió.
            var log = Path.Combine(DownloadDir, "instalacion-" + Path.GetFileNameWithoutExtension(_setup) + ".log");
            // The "runas" verb requires UseShellExecute. If the cashier declines the elevation
            // prompt, Process.Start throws the Win32Exception caught below.
            Process.Start(new ProcessStartInfo(_setup,
                $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"{log}\"")
            {
                UseShellExecute = true,
                Verb = "runas"
            });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return Task.FromResult<string?>("Se canceló el permiso de administrador. Sin él no se puede actualizar esta caja.");
        }

        // Vigilante para reabrir sola al terminar el setup. Va antes del cierre.
        StartReopenWatcher();
        // BeginInvoke queues the close on the UI thread, so this method returns null first. The
        // watcher is a separate process and outlives this one.
        MainForm.Instance?.BeginInvoke(() => MainForm.Instance.CloseWithoutAsking());

        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// En una máquina con "Caja y servidor" la caja se actualiza junto con el servidor:
    /// deja el vigilante para reabrirla al terminar.
    /// </summary>
    public void ReopenAfterServerUpdate()
    {
        // This applies only to machines that have both the setup and the local server installed.
        if (!InstalledWithSetup || !IsServerMachine)
            return;
        StartReopenWatcher();
    }

    /// <summary>
    /// Lanza un PowerShell oculto que, durante hasta 40 minutos, espera a que el setup reemplace
    /// el ejecutable de la caja y termine, y entonces la vuelve a abrir.
    /// </summary>
    private static void StartReopenWatcher()
    {
        var exe = Environment.ProcessPath;
        // Without a process path there is no watcher, and the app simply does not reopen.
        if (exe == null)
            return;

        // Single quotes are doubled to escape the path inside a PowerShell single-quoted string.
        // The script polls every 5 s. It reopens only once the exe's write time has changed and no
        // Lanverex-Setup* process remains. After 40 minutes it exits without reopening.
        var watcher = string.Join("; ", new[]
        {
            $"$exe = '{exe.Replace("'", "''")}'",
            "$before = (Get-Item -LiteralPath $exe).LastWriteTimeUtc",
            "$deadline = (Get-Date).AddMinutes(40)",
            "while ((Get-Date) -lt $deadline) { Start-Sleep -Seconds 5; $item = Get-Item -LiteralPath $exe -ErrorAction SilentlyContinue; if ($item -and $item.LastWriteTimeUtc -ne $before -and -not (Get-Process -Name 'Lanverex-Setup*' -ErrorAction SilentlyContinue)) { Start-Sleep -Seconds 5; Start-Process -FilePath $exe; break } }",
        });
        var psi = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList quotes each item separately, so the whole script reaches -Command as one
        // argument.
        foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-Command", watcher })
            psi.ArgumentList.Add(arg);
        try
        {
            Process.Start(psi);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Se queda sin reabrir: mejor actualizar que no hacerlo por un vigilante.
        }
    }

    /// <summary>
    /// Borra instaladores descargados de versiones viejas. Si alguno no se puede borrar
    /// (antivirus, archivo en uso) se deja; no es motivo para parar la actualización.
    /// </summary>
    private static void CleanUpOldSetups(string keepVersion)
    {
        if (!Directory.Exists(DownloadDir))
            return;

        var keep = SetupDownloader.FileName(keepVersion);
        // Only files matching Lanverex-Setup-* are deleted. The instalacion-*.log files are left in
        // place.
        foreach (var file in Directory.EnumerateFiles(DownloadDir, "Lanverex-Setup-*"))
        {
            if (Path.GetFileName(file) == keep)
                continue;
            try
            {
                File.Delete(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Limpieza best-effort.
            }
        }
    }
}
