/*
 * Reports and changes whether the server installed beside this client can be reached from other
 * computers on the local network. GetStatusAsync combines three checks: the port and bind address
 * read from the server's appsettings.service.json, a loopback TCP connect to that port, and what
 * netsh says about the LanverexServer firewall rule. SetAnyNetworkAsync changes access through an
 * elevated process. To open, it runs the server executable with --network-access; to close, it
 * runs netsh to delete the rule. It then calls GetStatusAsync again to build the address other
 * computers should use. IsAvailable gates both methods, so on other systems, or without the server
 * executable, no process is started.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lanverex.Contracts;

namespace Lanverex.App;

/// <summary>
/// Local network access of the server installed on this same computer. The server's service listens on the port of
/// its appsettings.service.json; what lets the other computers in is the firewall rule that its elevated
/// <c>--network-access</c> switch opens (and that removing it closes again).
/// </summary>
public sealed class WindowsLocalNetworkAccess : ILocalNetworkAccess
{
    /// <summary>The firewall rule the server names after its service.</summary>
    private const string RuleName = "LanverexServer";

    /// <summary>
    /// Used when the settings file is missing, has no urls value, or cannot be read or parsed.
    /// </summary>
    private const int DefaultPort = 5000;

    /// <summary>Next to the installed client.</summary>
    private static string ServerExe =>
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "servidor", "Lanverex.Server.exe"));

    /// <summary>
    /// Both the status and the change methods check this first; when it is false they return a
    /// result with a message and start nothing.
    /// </summary>
    public bool IsAvailable => OperatingSystem.IsWindows() && File.Exists(ServerExe);

    public async Task<NetworkAccessStatus> GetStatusAsync(CancellationToken ct = default)
    {
        if (!IsAvailable)
        {
            return new NetworkAccessStatus(0, false, false, false, false, Array.Empty<string>(),
                "No hay un servidor instalado en este equipo.");
        }

        (int port, bool anyAddress) = ReadUrls(Path.Combine(Path.GetDirectoryName(ServerExe)!, "appsettings.service.json"));
        // Anything that accepts a connection on the port counts as listening; the check does not
        // identify which program answered.
        bool listening = await IsListeningAsync(port, ct);
        (int code, string output) = await RunAsync("netsh", $"advfirewall firewall show rule name=\"{RuleName}\"", ct);
        // netsh exits with a nonzero code when no rule has that name, so the exit code alone
        // decides whether the rule exists; a program that fails to start gives -1 and reads as a
        // missing rule.
        bool ruleExists = code == 0;
        // netsh answers in the language of Windows: "Enabled: Yes" / "Habilitada: Sí".
        bool ruleEnabled = ruleExists && output.Split('\n').Any(line =>
            line.TrimEnd().EndsWith("Yes", StringComparison.OrdinalIgnoreCase) || line.TrimEnd().EndsWith("Sí", StringComparison.OrdinalIgnoreCase));
        // The fifth value is true only when the server binds to every address and the rule is
        // enabled; a server bound to a single host is not counted as open even with the rule on.
        return new NetworkAccessStatus(port, listening, ruleExists, ruleEnabled, anyAddress && ruleEnabled, LocalAddresses());
    }

    public async Task<LocalServerSetupResult> SetAnyNetworkAsync(bool anyNetwork, CancellationToken ct = default)
    {
        if (!IsAvailable)
        {
            return new LocalServerSetupResult(false, "No hay un servidor instalado en este equipo.");
        }

        // Opening goes through the server itself; closing removes the rule it opened.
        ProcessStartInfo start = anyNetwork
            ? new(ServerExe, "--network-access")
            : new("netsh", $"advfirewall firewall delete rule name=\"{RuleName}\"");
        // runas elevation works only through the shell, so UseShellExecute must be true; that also
        // rules out redirecting output, so success is judged only by the exit code.
        start.UseShellExecute = true;
        start.Verb = "runas";
        start.WindowStyle = ProcessWindowStyle.Hidden;
        try
        {
            using Process process = Process.Start(start);
            if (process is null)
            {
                return new LocalServerSetupResult(false, "No se pudo cambiar el acceso de red del servidor.");
            }

            // Cancelling ct stops this wait but does not stop the elevated process.
            await process.WaitForExitAsync(ct);
            if (process.ExitCode != 0)
            {
                return new LocalServerSetupResult(false, "No se pudo cambiar el acceso de red del servidor. El detalle quedó en la carpeta de datos de Lanverex, en logs\\install.log; compártalo con soporte.");
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Starting with runas raises Win32Exception when the user declines the elevation
            // prompt; every Win32Exception here is reported as that refusal.
            return new LocalServerSetupResult(false, "Se canceló el permiso de administrador. Sin él no se puede cambiar el acceso de red.");
        }

        // The address the other computers use, when it was opened to them.
        NetworkAccessStatus status = await GetStatusAsync(ct);
        string? address = anyNetwork ? status.Addresses.FirstOrDefault() : null;
        return new LocalServerSetupResult(true, null, address is null ? null : new Uri($"http://{address}:{status.Port}/"));
    }

    // "http://*:5080" → (5080, true); the first address counts, as the server reads it.
    private static (int Port, bool AnyAddress) ReadUrls(string settings)
    {
        try
        {
            // A missing file, a missing urls key or a null value all give (DefaultPort, false).
            string? urls = File.Exists(settings) ? JsonNode.Parse(File.ReadAllText(settings))?["urls"]?.GetValue<string>() : null;
            if (urls is null)
            {
                return (DefaultPort, false);
            }

            string first = urls.Split(';')[0].TrimEnd('/');
            string host = first.Split("://")[^1].Split(':')[0];
            return (int.Parse(first.Split(':')[^1]), host is "*" or "+" or "0.0.0.0" or "[::]");
        }
        catch (Exception ex) when (ex is IOException or JsonException or FormatException)
        {
            return (DefaultPort, false);
        }
    }

    private static async Task<bool> IsListeningAsync(int port, CancellationToken ct)
    {
        try
        {
            using TcpClient client = new();
            // Only connection failures surface as SocketException and become false; a cancellation
            // through ct reaches the caller.
            await client.ConnectAsync(IPAddress.Loopback, port, ct);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lists IPv4 addresses only, from interfaces that are up and not loopback. The order is the
    /// system's, and an empty list means no usable adapter.
    /// </summary>
    private static IReadOnlyList<string> LocalAddresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
        .Select(a => a.Address.ToString())
        .ToList();

    private static async Task<(int Code, string Output)> RunAsync(string file, string arguments, CancellationToken ct)
    {
        try
        {
            using Process process = Process.Start(new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            })!;
            // Standard output is read to the end before waiting for exit, so a child that fills
            // the pipe cannot block the wait.
            string output = await process.StandardOutput.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);
            return (process.ExitCode, output);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // A program that cannot be started reads as exit code -1 with no output.
            return (-1, "");
        }
    }
}
