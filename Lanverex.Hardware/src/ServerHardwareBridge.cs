using Lanverex.Contracts;
using Microsoft.Win32;
using System.Net.Sockets;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace Lanverex.Hardware;

/// <summary>
/// Lo que ve un usuario al otro lado del puente: las impresoras instaladas <B>en la caja
/// donde corre el servidor</B> y un destino para probar que la conexión funciona sin
/// imprimir un ticket.
/// </summary>
public sealed class ServerHardwareBridge
{
    /// <summary>
    /// El límite protege la memoria del servidor.
    /// </summary>
    public const int MaxBytes = 512 * 1024;

    /// <summary>
    /// Holds the simulation folder. Simulated jobs land here, and it is also the folder handed to
    /// TransportFactory.
    /// </summary>
    private readonly string _dataDirectory;

    public ServerHardwareBridge(string simulationFolder) => _dataDirectory = simulationFolder;

    /// <summary>
    /// With no configured targets, a TCP target never passes IsConfigured. Windows, serial and
    /// simulated targets still can.
    /// </summary>
    public Task SendRawAsync(string target, byte[] data, CancellationToken ct)
        => SendRawAsync(target, data, [], ct);

    /// <summary>
    /// Envía los bytes tal cual a un destino. El destino debe existir en el
    /// servidor; el navegador no puede elegir puertos serie o TCP arbitrarios.
    /// </summary>
    public async Task SendRawAsync(string target, byte[] data,
        IEnumerable<string> configuredTargets, CancellationToken ct)
    {
        // Size is checked before the target is parsed, so an empty job or one over 524,288 bytes
        // is refused whatever the target.
        if (data.Length == 0) throw new ArgumentException("No hay nada que imprimir.");
        if (data.Length > MaxBytes) throw new ArgumentException("El trabajo de impresión es demasiado grande.");

        // Unparseable targets and targets not present on this server get the same refusal.
        var settings = KitchenPrinter.Parse(target);
        if (settings is null || !IsConfigured(settings, configuredTargets))
            throw new ArgumentException("Esa impresora no está configurada en el servidor.");

        // No hay un equipo remoto involucrado: la simulación debe quedar del lado que corre la caja.
        if (settings.Connection == PrinterConnection.Simulated)
        {
            // Named by a millisecond timestamp plus "-puente", e.g.
            // "yyyyMMdd-HHmmss-fff-puente.bin", to keep these apart from SimulatedTransport files.
            Directory.CreateDirectory(_dataDirectory);
            await File.WriteAllBytesAsync(Path.Combine(_dataDirectory,
                $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-puente.bin"), data, ct);
            return;
        }

        // El mismo transporte que usan las impresiones locales, así que un TCP o un puerto
        // serie se comportan igual sin importar desde dónde se ordenó.
        ITransport transport = TransportFactory.Create(settings, _dataDirectory)
                               ?? throw new IOException("La impresora no está disponible en el servidor.");
        // The transport is disposed even when sending throws or is cancelled, but only if it
        // implements IDisposable.
        try { await transport.SendAsync(data, ct); }
        finally { (transport as IDisposable)?.Dispose(); }
    }

    /// <summary>Lista los dispositivos que el otro extremo puede usar como destino de impresión.</summary>
    public BridgeDevicesDto GetDevices(IEnumerable<string>? configuredTargets = null)
    {
        // List order: installed printers, serial ports, configured TCP printers, then simulation
        // last.
        var targets = new List<BridgeTargetDto>();
        targets.AddRange(LocalPrinters().Select(p => new BridgeTargetDto("win:" + p, p + " (instalada en el servidor)")));
        // Serial ports are always offered at 9600 baud, e.g. COM3 becomes "com:COM3:9600".
        targets.AddRange(SerialPorts().Select(p => new BridgeTargetDto($"com:{p}:9600", p + " del servidor (9600 baudios)")));

        // Solo se anuncian destinos de red ya configurados: nunca un barrido de subred
        // hecho por el navegador.
        foreach (string configured in (configuredTargets ?? []).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Entries that don't parse or aren't TCP are skipped. Case-only duplicates were
            // already removed.
            DeviceSettings? settings = KitchenPrinter.Parse(configured);
            if (settings is { Connection: PrinterConnection.Network })
                targets.Add(new BridgeTargetDto($"tcp:{settings.Host}:{settings.Port}",
                    "Impresora de red " + settings.Host));
        }
        // Always offered, matching IsConfigured, which accepts simulation unconditionally.
        targets.Add(new BridgeTargetDto("sim", "Simulación en el servidor (sin impresora)"));
        return new BridgeDevicesDto(targets);
    }

    /// <summary>
    /// Windows and serial targets are checked against what exists on this machine at send time, so
    /// one removed since listing is refused. TCP is checked only against the configured list, by
    /// host (case-insensitive) and exact port. Any other kind, including Bridge, is refused.
    /// </summary>
    private static bool IsConfigured(DeviceSettings settings, IEnumerable<string> configuredTargets)
        => settings.Connection switch
        {
            PrinterConnection.Simulated => true,
            PrinterConnection.WindowsPrinter => LocalPrinters().Contains(
                settings.WindowsPrinterName ?? "", StringComparer.OrdinalIgnoreCase),
            PrinterConnection.Serial => SerialPorts().Contains(
                settings.SerialPort ?? "", StringComparer.OrdinalIgnoreCase),
            PrinterConnection.Network => configuredTargets.Any(t =>
            {
                // Configured entries that fail to parse never match.
                var c = KitchenPrinter.Parse(t);
                return c?.Connection == PrinterConnection.Network
                    && string.Equals(c.Host, settings.Host, StringComparison.OrdinalIgnoreCase)
                    && c.Port == settings.Port;
            }),
            _ => false,
        };

    /// <summary>
    /// Off Windows this is empty, so Windows targets are neither listed nor accepted. Names flagged
    /// by IsRemotePrinterName are excluded from both.
    /// </summary>
    private static IReadOnlyList<string> LocalPrinters()
        => OperatingSystem.IsWindows()
            ? WindowsSpoolerTransport.InstalledPrinters().Where(p => !KitchenPrinter.IsRemotePrinterName(p)).ToList()
            : new List<string>();

    /// <summary>
    /// Sorted so the listing is stable. If enumeration fails, the result is empty and serial
    /// targets are then refused instead of throwing.
    /// </summary>
    private static IReadOnlyList<string> SerialPorts()
    {
        try { return System.IO.Ports.SerialPort.GetPortNames().Order().ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        { return []; /* sin puertos serie */ }
    }
}

/// <summary>Envía los bytes por una conexión de red a la impresora.</summary>
internal sealed class TcpTransport(string host, int port) : ITransport
{
    /// <summary>
    /// One 4-second limit serves both the connect and the wait for a query reply.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(4);

    public async Task SendAsync(byte[] data, CancellationToken ct)
    {
        using var client = await ConnectAsync(ct);
        await using var stream = client.GetStream();
        await stream.WriteAsync(data, ct);
        await stream.FlushAsync(ct);
    }

    public async Task<byte[]?> QueryAsync(byte[] query, int expected, CancellationToken ct)
    {
        using var client = await ConnectAsync(ct);
        await using var stream = client.GetStream();
        await stream.WriteAsync(query, ct);

        // The buffer is returned only when a single read fills exactly expected bytes. Otherwise
        // the result is null.
        var buffer = new byte[expected];
        // Linked so that either the caller's token or the timeout ends the read.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);
        int read = await stream.ReadAsync(buffer, cts.Token);
        return read == expected ? buffer : null;
    }

    /// <summary>
    /// The caller owns and disposes the returned client. Any connect failure, caller cancellation
    /// included, disposes the client and surfaces as IOException.
    /// </summary>
    private async Task<TcpClient> ConnectAsync(CancellationToken ct)
    {
        // These millisecond timeouts apply to synchronous socket calls. The async connect relies
        // on the token instead.
        var client = new TcpClient { SendTimeout = 4000, ReceiveTimeout = 4000 };
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);
        try { await client.ConnectAsync(host, port, cts.Token); }
        catch { client.Dispose(); throw new IOException($"No responde la impresora en {host}:{port}."); }
        return client;
    }
}

/// <summary>Envía los bytes por un puerto serie (COM).</summary>
internal sealed class SerialTransport(string portName, int baudRate) : ITransport
{
    /// <summary>
    /// The port is opened per job and closed on return. The write is synchronous and bounded by the
    /// 4000 ms WriteTimeout.
    /// </summary>
    public Task SendAsync(byte[] data, CancellationToken ct)
    {
        using SerialPort port = Open();
        port.Write(data, 0, data.Length);
        return Task.CompletedTask;
    }

    public async Task<byte[]?> QueryAsync(byte[] query, int expected, CancellationToken ct)
    {
        using SerialPort port = Open();
        port.Write(query, 0, query.Length);
        // Gives the device 150 ms to answer. Fewer than expected bytes waiting yields null.
        await Task.Delay(150, ct);
        if (port.BytesToRead < expected) return null;
        byte[] buffer = new byte[expected];
        port.Read(buffer, 0, expected);
        return buffer;
    }

    /// <summary>
    /// With RTS/CTS, writes wait for the device to signal ready. If Open fails, the port is
    /// disposed and the error is rethrown as IOException carrying the original message.
    /// </summary>
    private SerialPort Open()
    {
        var port = new SerialPort(portName, baudRate)
        {
            WriteTimeout = 4000, ReadTimeout = 2000, Handshake = Handshake.RequestToSend,
        };
        try { port.Open(); }
        catch (Exception ex) { port.Dispose(); throw new IOException($"No se pudo abrir {portName}: {ex.Message}"); }
        return port;
    }
}

/// <summary>
/// Envía los bytes a la cola de impresión de Windows como un trabajo RAW, así la impresora
/// recibe tal cual sus comandos de control (apertura de cajón, corte, fuente).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsSpoolerTransport(string printerName) : ITransport
{
    public Task SendAsync(byte[] data, CancellationToken ct)
    {
        // Nothing is opened on failure, so there's no handle to close. Once opened, the outer
        // finally always closes it.
        if (!OpenPrinter(printerName, out IntPtr handle, IntPtr.Zero))
            throw new IOException($"No se encontró la impresora «{printerName}» " +
                                  $"({new System.ComponentModel.Win32Exception().Message}).");
        try
        {
            var doc = new DocInfo { DocName = "Impresión de la caja", DataType = "RAW" };
            // Level 1 matches DocInfo's DOC_INFO_1 layout. "RAW" makes the spooler pass the bytes
            // through without rendering them.
            if (!StartDocPrinter(handle, 1, doc))
                throw new IOException("La impresora rechazó el trabajo: " +
                                      new System.ComponentModel.Win32Exception().Message);
            // EndDocPrinter runs whenever the document was started, even if the write throws.
            try
            {
                StartPagePrinter(handle);
                // WritePrinter takes a pointer, so the bytes are copied to unmanaged memory. It is
                // freed even when the write fails.
                IntPtr pointer = Marshal.AllocHGlobal(data.Length);
                try
                {
                    Marshal.Copy(data, 0, pointer, data.Length);
                    if (!WritePrinter(handle, pointer, data.Length, out _))
                        throw new IOException("Error al enviar a la impresora: " +
                                              new System.ComponentModel.Win32Exception().Message);
                }
                finally { Marshal.FreeHGlobal(pointer); }
                // Skipped when the write throws; the document is still ended.
                EndPagePrinter(handle);
            }
            finally { EndDocPrinter(handle); }
        }
        finally { ClosePrinter(handle); }
        return Task.CompletedTask;
    }

    public Task<byte[]?> QueryAsync(byte[] query, int expected, CancellationToken ct)
        => Task.FromResult<byte[]?>(null); // por el spoleador no se interroga el estado en línea

    /// <summary>
    /// Impresoras que esta caja puede usar, con el mismo nombre que acepta
    /// <c>OpenPrinter</c> (un nombre sin barras es local; «\\Servidor\Impresora» es
    /// una cola de red).
    ///
    ///<para>Se juntan dos orígenes:</para>
    ///<list type="bullet">
    ///<item><description>Las impresoras locales y las conexiones que devuelve
    ///<c>EnumPrinters</c>.</description></item>
    ///<item><description>Las colas de red registradas en <c>Printers\Connections</c> de las
    ///cuentas personales cuya hive está cargada en <c>HKEY_USERS</c>, para que un proceso
    ///que corre con otra cuenta vea también las impresoras conectadas por los
    ///usuarios.</description></item>
    ///</list></summary>
    public static IReadOnlyList<string> InstalledPrinters()
    {
        // Un nombre puede llegar por más de un origen; se colapsan sin distinguir mayúsculas
        // para no ofrecer la misma impresora dos veces.
        var found = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only Win32Exception is swallowed. The registry-based names are still added after it.
        try
        {
            foreach (var name in EnumeratePrinters(PrinterEnumLocal | PrinterEnumConnections))
                found.Add(name);
        }
        catch (System.ComponentModel.Win32Exception) { /* si falla, al menos queda lo de red */ }

        foreach (string network in UserNetworkPrinters())
            found.Add(network);

        // SortedSet yields the names in case-insensitive order.
        return found.ToList();
    }

    /// <summary>
    /// The PRINTER_ENUM_LOCAL and PRINTER_ENUM_CONNECTIONS flags from winspool.
    /// </summary>
    private const int PrinterEnumLocal = 0x00000002;
    private const int PrinterEnumConnections = 0x00000004;

    /// <summary>
    /// Lista por <c>EnumPrinters(nivel 4)</c>, trabajando con punteros para no desplazarse
    /// por los strings embebidos de las estructuras (formatos de 32/64 bits diferentes).
    /// </summary>
    private static List<string> EnumeratePrinters(int flags)
    {
        // This first call, with no buffer, only learns the required size. Its failure is expected
        // and ignored. needed == 0 means no printers.
        EnumPrinters(flags, null, PrinterInfo4.Level, IntPtr.Zero, 0, out int needed, out _);
        if (needed == 0) return [];

        IntPtr buffer = Marshal.AllocHGlobal(needed);
        try
        {
            // If printers appear between the two calls the buffer can fall short. This call then
            // fails with Win32Exception, which InstalledPrinters catches.
            if (!EnumPrinters(flags, null, PrinterInfo4.Level, buffer, needed, out _, out int returned))
                throw new System.ComponentModel.Win32Exception();

            // The structs sit back to back at the start of the buffer, with their strings after
            // them. Stride is 24 bytes on 64-bit (8 + 8 + 4, padded) and 12 on 32-bit.
            int size = Marshal.SizeOf<PrinterInfo4>();
            var names = new List<string>(returned);
            for (int i = 0; i < returned; i++)
            {
                // The strings are copied into managed memory, so they stay valid after the buffer
                // is freed.
                var info = Marshal.PtrToStructure<PrinterInfo4>(buffer + i * size);
                if (info.PrinterName is { Length: > 0 } name) names.Add(name);
            }
            return names;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Colas de red conectadas por cuentas personales (<c>S-1-5-21-…</c>) cuya hive está
    /// cargada en <c>HKEY_USERS</c>. Se descartan las hives <c>_Classes</c> y todas las que
    /// no son de una cuenta personal (<c>.DEFAULT</c>, cuentas de servicio).
    /// </summary>
    private static List<string> UserNetworkPrinters()
    {
        // An access error in one hive ends the scan. Names gathered before it are still returned.
        var result = new List<string>();
        try
        {
            // Solo cuentan las hives de las cuentas personales (dominio o local), reconocidas
            // por el prefijo S-1-5-21.
            string[] personal = Registry.Users.GetSubKeyNames()
                .Where(s => s.StartsWith("S-1-5-21-", StringComparison.Ordinal) && !s.EndsWith("_Classes", StringComparison.Ordinal))
                .ToArray();
            foreach (string sid in personal)
            {
                using RegistryKey? key = Registry.Users.OpenSubKey(sid + @"\Printers\Connections");
                foreach (string connection in key?.GetSubKeyNames() ?? [])
                {
                    // La hive guarda los componentes vacíos: «,,servidor,impresora».
                    string[] parts = connection.Split(',', StringSplitOptions.RemoveEmptyEntries);
                    // ",,srv01,Caja" splits to two parts and yields "\\srv01\Caja". Entries with
                    // any other part count are ignored.
                    if (parts is [string server, string queue])
                        result.Add($@"\\{server}\{queue}");
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or
                                   UnauthorizedAccessException or IOException) { /* sin acceso al registro de esa cuenta */ }
        return result;
    }

    /// <summary>Estructura <c>PRINTER_INFO_4</c>: nombre de la impresora, servidor y atributos.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo4
    {
        /// <summary>
        /// Passed to EnumPrinters to select this layout. Field order must match PRINTER_INFO_4.
        /// </summary>
        public const int Level = 4;

        [MarshalAs(UnmanagedType.LPWStr)] public string? PrinterName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? ServerName;
        public int Attributes;
    }

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumPrinters(int flags, string? name, int level,
        IntPtr buffer, int size, out int needed, out int returned);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartDocPrinter(IntPtr handle, int level, [In] DocInfo doc);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, IntPtr bytes, int count, out int written);

    /// <summary>
    /// A class is marshalled as a pointer to the struct, as StartDocPrinter expects. Field order
    /// must match DOC_INFO_1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string DocName = "";
        [MarshalAs(UnmanagedType.LPWStr)] public string? OutputFile = null;
        [MarshalAs(UnmanagedType.LPWStr)] public string DataType = "RAW";
    }
}

/// <summary>
/// Guarda el último trabajo en disco en vez de imprimirlo. Sirve para probar sin impresora
/// y queda a la vista el formato final de lo que se enviaría.
/// </summary>
internal sealed class SimulatedTransport(string folder) : ITransport
{
    /// <summary>
    /// Set before the write, so it names the file even when the write fails or is cancelled.
    /// </summary>
    public string? LastFile { get; private set; }

    public async Task SendAsync(byte[] data, CancellationToken ct)
    {
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".bin");
        LastFile = file;
        await File.WriteAllBytesAsync(file, data, ct);
    }

    // El simulador responde al estado como una impresora en línea, sin errores ni falta de
    // papel: así se puede probar el indicador de estado sin tenerla.
    public Task<byte[]?> QueryAsync(byte[] query, int expected, CancellationToken ct)
        => Task.FromResult<byte[]?>([0x12, 0x12]);
}

/// <summary>Envía los bytes al puente de hardware del servidor, hacia el destino indicado.</summary>
internal sealed class BridgeTransport(HardwareBridgeAccessor bridge, string target) : ITransport
{
    public async Task SendAsync(byte[] data, CancellationToken ct)
    {
        // Read at send time, so a transport built before sign-in works once Current is set. While
        // it is null, every job fails.
        IHardwareBridge? current = bridge.Current;
        if (current is null)
            throw new IOException("Ingrese a la caja para imprimir por el servidor.");
        await current.SendRawAsync(target, data, ct);
    }

    /// <summary>
    /// Status can't be queried through the bridge; callers always get null.
    /// </summary>
    public Task<byte[]?> QueryAsync(byte[] query, int expected, CancellationToken ct)
        => Task.FromResult<byte[]?>(null);
}

internal static class TransportFactory
{
    /// <summary>
    /// Returns null when a required field is blank, for Windows off Windows, and for Bridge without
    /// an accessor. Callers must handle null. Port and BaudRate are not validated here.
    /// </summary>
    public static ITransport? Create(DeviceSettings s, string simulationFolder, HardwareBridgeAccessor? bridge = null)
        => s.Connection switch
        {
            PrinterConnection.ServerBridge when bridge is not null && !string.IsNullOrWhiteSpace(s.BridgeTarget)
                => new BridgeTransport(bridge, s.BridgeTarget!),
            PrinterConnection.Network when !string.IsNullOrWhiteSpace(s.Host)
                => new TcpTransport(s.Host!, s.Port),
            PrinterConnection.Serial when !string.IsNullOrWhiteSpace(s.SerialPort)
                => new SerialTransport(s.SerialPort!, s.BaudRate),
            PrinterConnection.WindowsPrinter when OperatingSystem.IsWindows() && !string.IsNullOrWhiteSpace(s.WindowsPrinterName)
                => new WindowsSpoolerTransport(s.WindowsPrinterName!),
            PrinterConnection.Simulated => new SimulatedTransport(simulationFolder),
            _ => null,
        };
}
