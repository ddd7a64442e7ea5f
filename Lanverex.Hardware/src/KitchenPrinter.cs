using System.Net;
using System.Text;
using Lanverex.Contracts;

namespace Lanverex.Hardware;

/// <summary>
/// Printing on the kitchen printers — the same targets the receipt printer accepts. An order ticket is
/// one job, so anything that can fail fails in <see cref="PrintAsync"/>.
/// </summary>
public sealed class KitchenPrinter
{
    private readonly string _simulationFolder;

    public KitchenPrinter(string simulationFolder) => _simulationFolder = simulationFolder;

    /// <summary>Returns null when the ticket reached the printer, otherwise a human-readable reason.</summary>
    public async Task<string?> PrintAsync(string target, PrintDocumentDto document, int paperWidthMm, CancellationToken ct)
    {
        var settings = Parse(target, paperWidthMm);
        if (settings is null)
            return $"Destino de impresora no válido: «{target}». Use tcp:IP:PUERTO o win:NOMBRE.";
        // Simulation writes the plain-text preview instead of sending bytes: 58 mm paper gets 32
        // columns, any other width gets 48.
        if (settings.Connection == PrinterConnection.Simulated)
        {
            // The files are the evidence that a kitchen ticket went out when nobody saw it paper by paper.
            Directory.CreateDirectory(_simulationFolder);
            // The file name is local time to the millisecond plus the title, with every
            // non-letter/digit turned into '-' and cut to 40 characters.
            var file = Path.Combine(_simulationFolder, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Safe(document.Title)}.txt");
            await File.WriteAllTextAsync(file, TextPreview.Render(document, paperWidthMm == 58 ? 32 : 48), Encoding.UTF8, ct);
            return null;
        }
        // A null transport means the target parsed but cannot be reached from this machine.
        var transport = TransportFactory.Create(settings, _simulationFolder);
        if (transport is null) return "La impresora no está disponible en este equipo.";
        // A failed send throws out of this method; only disposal is guaranteed, and only for
        // transports that implement IDisposable.
        try
        {
            // Kitchen tickets never kick the cash drawer.
            await transport.SendAsync(EscPos.Render(document, settings, includeDrawerPulse: false), ct);
            return null;
        }
        finally { (transport as IDisposable)?.Dispose(); }
    }

    /// <summary>Printers installed in Windows, for the settings screen. Empty off Windows.</summary>
    public static IReadOnlyList<string> InstalledPrinters()
        => OperatingSystem.IsWindows() ? WindowsSpoolerTransport.InstalledPrinters() : Array.Empty<string>();

    // ── Target spellings ──
    //   ""  | "sim"          → Simulation (file only)
    //   "tcp:HOST[:PORT]"    → Network, port defaults to 9100 (also when not an integer); local hosts are rejected
    //   "com:DEV[:BAUD]"     → Serial, baud defaults to 9600 (also when not an integer)
    //   "win:QUEUE"          → Windows spooler; a remote name is accepted only when it is an installed "\\server\queue"
    // Anything else is rejected — a typo is never silently reprinted as a file.

    public static DeviceSettings? Parse(string target, int paperWidthMm = 80)
    {
        var t = target?.Trim() ?? "";
        if (t.Length == 0 || t.Equals("sim", StringComparison.OrdinalIgnoreCase))
            return new DeviceSettings { Connection = PrinterConnection.Simulated, PaperWidthMm = paperWidthMm };
        if (t.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
        { // accept "tcp:IP:PORT" or "tcp:[IPv6]:PORT" or "tcp:IP" (default 9100)
            var rest = t[4..];
            var idx = rest.LastIndexOf(':');
            var host = idx > 0 ? rest[..idx] : rest;
            var port = idx > 0 && int.TryParse(rest[(idx + 1)..], out var p) ? p : 9100;
            // An empty or local host makes the whole target invalid rather than being replaced by
            // a default.
            return host.Length > 0 && !IsLocalHost(host)
                ? new DeviceSettings { Connection = PrinterConnection.Network, Host = host, Port = port, PaperWidthMm = paperWidthMm }
                : null;
        }
        if (t.StartsWith("com:", StringComparison.OrdinalIgnoreCase) && t.Length > 4)
        {
            var parts = t[4..].Split(':');
            // "com:COM3:19200" gives port COM3 at 19200 baud; any third part is ignored.
            var baud = parts.Length > 1 && int.TryParse(parts[1], out var b) ? b : 9600;
            return parts[0].Length > 0
                ? new DeviceSettings { Connection = PrinterConnection.Serial, SerialPort = parts[0], BaudRate = baud, PaperWidthMm = paperWidthMm }
                : null;
        }
        if (t.StartsWith("win:", StringComparison.OrdinalIgnoreCase) && t.Length > 4)
        {
            var name = t[4..];
            // Plain queue names pass. A name with a slash or backslash passes only as an installed
            // "\\server\queue"; otherwise it falls through to null.
            if (!IsRemotePrinterName(name) || IsKnownNetworkPrinter(name))
                return new DeviceSettings { Connection = PrinterConnection.WindowsPrinter, WindowsPrinterName = name, PaperWidthMm = paperWidthMm };
        }
        return null;
    }

    public static bool IsRemotePrinterName(string name) => name.Contains('\\') || name.Contains('/');

    /// <summary>A "\\server\queue" name that is installed as a printer on this machine.</summary>
    public static bool IsKnownNetworkPrinter(string name)
        => name.StartsWith(@"\\", StringComparison.Ordinal)
            && !name.Contains('/')
            && InstalledPrinters().Contains(name, StringComparer.OrdinalIgnoreCase);

    public static bool IsLocalHost(string host)
    {
        // Loopback and unspecified addresses point back at this machine, not at a printer.
        var h = host.Trim().Trim('[', ']');
        if (h.Equals("localhost", StringComparison.OrdinalIgnoreCase) || h.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)) return true;
        return IPAddress.TryParse(h, out var ip) && (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any));
    }

    private static string Safe(string s) => new(s.Select(c => char.IsLetterOrDigit(c) ? c : '-').Take(40).ToArray());
}
