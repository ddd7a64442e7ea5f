using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Lanverex.Contracts;

namespace Lanverex.App;

/// <summary>
/// Asks the server installed on this same computer to take the port the user picked. The reconfiguration itself is
/// the server's job — it owns the service and the database — so this only hands it a port file and reads back a code.
/// </summary>
public sealed class WindowsLocalServerSetup : ILocalServerSetup
{
    /// <summary>Next to the installed client.</summary>
    private static string ServerExe =>
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "servidor", "Lanverex.Server.exe"));

    public bool IsAvailable => OperatingSystem.IsWindows() && File.Exists(ServerExe);

    /// <summary>
    /// On failure the result carries a message for the user; on success it carries the new base
    /// address.
    /// </summary>
    public async Task<LocalServerSetupResult> ReconfigureAsync(int httpPort, CancellationToken ct = default)
    {
        if (!IsAvailable)
        {
            return new LocalServerSetupResult(false, "No hay un servidor instalado en este equipo.");
        }

        // Check before restarting anything, so an occupied port never leaves the current server down.
        if (!IsFreeOrOurs(httpPort))
        {
            return new LocalServerSetupResult(false, $"El puerto {httpPort} está ocupado por otro programa. Pruebe con otro.");
        }

        // CommandLine.Parse drops the program name and whitespace-separated values, so pass the path of a file rather than
        // a JSON literal (which the server also accepts).
        string config = Path.Combine(Path.GetTempPath(), $"lanverex-{Guid.NewGuid():N}.json");
        // A random file name keeps separate attempts from sharing one file. The finally block
        // below deletes the file whatever the outcome.
        await File.WriteAllTextAsync(config, JsonSerializer.Serialize(new { httpPort }), ct);

        try
        {
            // runas needs UseShellExecute and raises the UAC prompt. Declining the prompt arrives
            // as the Win32Exception caught below.
            ProcessStartInfo start = new(ServerExe, $"--install-service --config \"{config}\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using Process process = Process.Start(start);
            if (process is null)
            {
                return new LocalServerSetupResult(false, "No se pudo iniciar la configuración del servidor.");
            }

            // Cancelling only stops the wait; the elevated process keeps running.
            await process.WaitForExitAsync(ct);

            // On success the new address is what this window needs to reconnect to.
            return process.ExitCode switch
            {
                0 => new LocalServerSetupResult(true, null, new Uri($"http://localhost:{httpPort}/")),
                2 => new LocalServerSetupResult(false, $"El puerto {httpPort} está ocupado por otro programa. Pruebe con otro."),
                3 => new LocalServerSetupResult(false, "La carpeta de datos tiene un PostgreSQL de otro programa y Lanverex no lo toca. Reinstale Lanverex eligiendo otra carpeta de datos."),
                _ => new LocalServerSetupResult(false, "No se pudo configurar el servidor. El detalle quedó en la carpeta de datos de Lanverex, en logs\\install.log; compártalo con soporte."),
            };
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return new LocalServerSetupResult(false, "Se canceló el permiso de administrador. Sin él no se puede configurar el servidor.");
        }
        finally
        {
            try { File.Delete(config); } catch (IOException) { }
        }
    }

    // Free to take, or already this server's (a server just built by the reinstall answers on the same port).
    private static bool IsFreeOrOurs(int port)
    {
        try
        {
            // The test is a brief bind on all interfaces; a SocketException means something holds
            // the port. Any running Lanverex.Server process then counts as ours, whatever port it
            // listens on.
            TcpListener probe = new(IPAddress.Any, port);
            probe.Start();
            probe.Stop();
            return true;
        }
        catch (SocketException)
        {
            return Process.GetProcessesByName("Lanverex.Server").Length > 0;
        }
    }
}
