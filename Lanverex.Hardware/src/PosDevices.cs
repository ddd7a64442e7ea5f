/*
 * Drives a receipt printer through a queue kept on disk. PrintAsync writes each job as a JSON file
 * under devices/queue before trying to send it. TrySendAsync deletes that file only after a send
 * succeeds, and FailAsync rewrites it with a higher attempt count, so a job stays queued until it
 * prints or DiscardJobAsync deletes it. A timer calls RetryPendingAsync every 15 seconds, starting
 * after 10 seconds, and a one-slot semaphore lets only one send run at a time. After each change
 * the pending list is rebuilt from the folder and Changed is raised; settings live in
 * settings.json, and each operation is appended to a rolling log.
 */
using System.IO.Ports;
using System.Text.Json;
using Lanverex.Contracts;

namespace Lanverex.Hardware;

/// <summary>
/// Impresora de tiquetes: cola persistente de impresión con reintentos.
/// Imprimir nunca bloquea la venta — el tiquete queda en la cola si la
/// impresora falla y el trabajo se reintenta hasta lograrlo (o descartarse).
/// </summary>
public sealed class PosDevices : IPosDevices, IDisposable
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names; indentation keeps queue and
    /// settings files readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _root;
    private readonly HardwareBridgeAccessor? _bridge;
    private readonly Timer _retry;
    /// <summary>
    /// Allows one TrySendAsync at a time, whether the timer or a direct print calls it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Rotation and append may run from timer callbacks and callers at the same time.
    /// </summary>
    private readonly Lock _logLock = new();
    /// <summary>
    /// RefreshPending replaces this list rather than changing it, so a list already handed out
    /// through PendingJobs does not change under its reader.
    /// </summary>
    private IReadOnlyList<PrintJobInfo> _pending = [];

    public PosDevices(string dataDirectory, HardwareBridgeAccessor? bridge = null)
    {
        _root = Path.Combine(dataDirectory, "devices");
        _bridge = bridge;
        // RefreshPending enumerates this folder on the next line, so the folder must exist first.
        Directory.CreateDirectory(QueueDir);
        Settings = LoadSettings();
        RefreshPending();
        // El servicio vive todo el tiempo: el timer reintenta la cola aunque
        // no haya ventas, por si alguien enciende la impresora.
        _retry = new Timer(_ => _ = RetryPendingAsync(), null,
            TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(15));
    }

    private string QueueDir => Path.Combine(_root, "queue");
    private string SettingsFile => Path.Combine(_root, "settings.json");
    private string LogFile => Path.Combine(_root, "devices.log");
    private string SimulationDir => Path.Combine(_root, "simulated");

    public DeviceSettings Settings { get; private set; }
    /// <summary>
    /// System and None count as simulated here, although PrintAsync returns before queuing for
    /// both.
    /// </summary>
    public bool IsSimulated => Settings.Connection is PrinterConnection.None or PrinterConnection.Simulated or PrinterConnection.System;
    public IReadOnlyList<PrintJobInfo> PendingJobs => _pending;
    public event Action? Changed;

    public async Task<DeviceResult> PrintAsync(PrintDocumentDto document, CancellationToken ct = default)
    {
        // The preview is rendered for every connection, so callers always get a text copy of the
        // ticket.
        var preview = TextPreview.Render(document, Settings.CharsPerLine);
        if (Settings.Connection is PrinterConnection.None or PrinterConnection.System)
            // Sin impresora configurada la operación continúa: el tiquete
            // queda en el recibo/texto de referencia. No es un error.
            return new(true, "Sin impresora de tiquetes configurada.", preview);

        // Se encola ANTES de intentar: si se va la luz, no se pierde.
        var job = new QueuedJob(Guid.NewGuid(), document, DateTime.UtcNow, 0, null);
        // A failed send after this point still leaves the job on disk for the timer to retry.
        await SaveJobAsync(job, ct);
        RefreshPending();

        // A false result means only that this attempt failed; the job is already queued.
        var result = await TrySendAsync(job, ct);
        return result with { Preview = preview };
    }

    public async Task<DeviceResult> OpenDrawerAsync(CancellationToken ct = default)
    {
        // The drawer pulse bypasses the queue: a failure is logged and reported but never retried.
        if (!Settings.CashDrawer)
            return new(false, "No hay cajón configurado.");
        var transport = TransportFactory.Create(Settings, SimulationDir, _bridge);
        if (transport is null)
            return new(false, "Configure la impresora a la que está conectado el cajón.");
        try
        {
            await transport.SendAsync(EscPos.DrawerPulse(), ct);
            Log("Cajón: pulso de apertura enviado");
            return new(true, "Cajón abierto.");
        }
        catch (Exception ex)
        {
            Log($"Cajón: ERROR {ex.Message}");
            return new(false, $"No se pudo abrir el cajón: {ex.Message}");
        }
    }

    public Task<DeviceResult> TestPrintAsync(CancellationToken ct = default)
    {
        // Goes through PrintAsync, so it is queued like a sale ticket; the document covers text
        // styles, columns, accented characters, a barcode, a QR code and a cut.
        var doc = new PrintDocumentDto("Prueba", new List<PrintLine>
        {
            new(PrintLineKind.Text, "PRUEBA DE IMPRESIÓN", PrintAlign.Center, Bold: true, DoubleSize: true),
            new(PrintLineKind.Separator),
            new(PrintLineKind.Columns, "Conexión", Right: Settings.Connection.ToString()),
            new(PrintLineKind.Columns, "Papel", Right: $"{Settings.PaperWidthMm} mm ({Settings.CharsPerLine} col.)"),
            new(PrintLineKind.Columns, "Fecha", Right: DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")),
            new(PrintLineKind.Text, "Acentos: áéíóú ÁÉÍÓÚ ñÑ ¿¡ $"),
            new(PrintLineKind.Columns, "TOTAL", Right: "$ 123.456", Bold: true, DoubleSize: true),
            new(PrintLineKind.Barcode, "NX123456"),
            new(PrintLineKind.QrCode, "https://pos.example"),
            new(PrintLineKind.Cut),
        });
        return PrintAsync(doc, ct);
    }

    public async Task<DeviceStatusDto> GetStatusAsync(CancellationToken ct = default)
    {
        // The pending count is included in every result, errors too.
        var pending = _pending.Count;
        if (Settings.Connection == PrinterConnection.None)
            return new(DeviceState.NotConfigured, "Sin impresora", pending);
        if (Settings.Connection == PrinterConnection.Simulated)
            return new(DeviceState.Ready, "Simulación", pending);
        if (Settings.Connection == PrinterConnection.System)
            return new(DeviceState.Ready, "Impresora del equipo", pending);

        var transport = TransportFactory.Create(Settings, SimulationDir, _bridge);
        if (transport is null)
            return new(DeviceState.NotConfigured, "Configuración incompleta", pending);
        try
        {
            // Sin respuesta a las consultas de estado se informa
            // "conectada, sin estado".
            var offline = await transport.QueryAsync(EscPos.StatusQuery(2), 1, ct);
            var sensors = await transport.QueryAsync(EscPos.StatusQuery(4), 1, ct);
            if (offline is null || sensors is null)
                return new(DeviceState.Ready, "Conectada (sin estado)", pending);
            // Only the first byte of each reply is passed to ParseStatus.
            var state = EscPos.ParseStatus(offline[0], sensors[0]);
            return new(state, state switch
            {
                DeviceState.PaperOut => "Sin papel",
                DeviceState.CoverOpen => "Tapa abierta",
                DeviceState.Error => "Error en la impresora",
                _ => "Lista",
            }, pending);
        }
        catch (Exception ex)
        {
            // Any transport exception marks the printer Offline, with the exception text as the
            // message.
            return new(DeviceState.Offline, ex.Message, pending);
        }
    }

    public Task<DeviceDiscoveryDto> DiscoverAsync(CancellationToken ct = default)
    {
        IReadOnlyList<string> ports;
        // If listing ports fails, the list becomes empty so discovery still reports Windows
        // printers.
        try { ports = SerialPort.GetPortNames().OrderBy(p => p).ToList(); }
        catch { ports = []; }
        IReadOnlyList<string> printers = OperatingSystem.IsWindows()
            ? WindowsSpoolerTransport.InstalledPrinters() : [];
        return Task.FromResult(new DeviceDiscoveryDto(ports, printers,
            SupportsSerial: !OperatingSystem.IsAndroid() && !OperatingSystem.IsIOS(),
            SupportsWindowsPrinters: OperatingSystem.IsWindows()));
    }

    public async Task SaveSettingsAsync(DeviceSettings settings, CancellationToken ct = default)
    {
        Directory.CreateDirectory(_root);
        // The file is written before Settings is replaced, so if the write throws, the settings in
        // memory stay as they were.
        await File.WriteAllTextAsync(SettingsFile, JsonSerializer.Serialize(settings, Json), ct);
        Settings = settings;
        Log($"Configuración: {settings.Connection} {settings.Host}{settings.SerialPort}{settings.WindowsPrinterName} {settings.PaperWidthMm} mm");
        Changed?.Invoke();
    }

    public async Task RetryPendingAsync(CancellationToken ct = default)
    {
        // Works on a copy of the list, oldest job first, because _pending is sorted by CreatedUtc;
        // jobs whose file can't be read are skipped.
        foreach (var info in _pending.ToList())
        {
            var job = await LoadJobAsync(info.Id, ct);
            if (job is not null)
                await TrySendAsync(job, ct);
        }
    }

    public Task DiscardJobAsync(Guid jobId, CancellationToken ct = default)
    {
        // File.Delete does not throw for a missing file, so discarding a job that has already
        // printed just logs and refreshes.
        File.Delete(JobPath(jobId));
        Log($"Trabajo {jobId:N} descartado por el usuario");
        RefreshPending();
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<string>> GetLogAsync(int lines = 200, CancellationToken ct = default)
    {
        if (!File.Exists(LogFile))
            return [];
        var all = await File.ReadAllLinesAsync(LogFile, ct);
        // Example: lines = 0 returns the last line, 10000 returns the last 5000; newest lines come
        // first.
        return all.TakeLast(Math.Clamp(lines, 1, 5000)).Reverse().ToList();
    }

    private async Task<DeviceResult> TrySendAsync(QueuedJob job, CancellationToken ct)
    {
        // If cancelled while waiting, WaitAsync throws before the try block, so no Release runs
        // for a slot never taken.
        await _gate.WaitAsync(ct);
        try
        {
            // Also true after DiscardJobAsync removes the file, which this method then reports as
            // success.
            if (!File.Exists(JobPath(job.Id)))
                return new(true, "Ya impreso."); // otro reintento llegó antes
            var transport = TransportFactory.Create(Settings, SimulationDir, _bridge);
            if (transport is null)
                return await FailAsync(job, "La impresora no está configurada.", ct);
            try
            {
                // Rendering uses the settings in force now, not those in force when the job was
                // queued.
                var bytes = EscPos.Render(job.Document, Settings, job.Document.OpenDrawer);
                await transport.SendAsync(bytes, ct);
                File.Delete(JobPath(job.Id));
                // Attempts holds past failures, so a job that prints on its first try logs attempt
                // 1.
                Log($"Impreso «{job.Document.Title}» ({bytes.Length} bytes, intento {job.Attempts + 1})");
                RefreshPending();
                Changed?.Invoke();
                return new(true, IsSimulated ? "Impresión simulada." : "Impreso.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is not caught, so the job file keeps its old attempt count.
                return await FailAsync(job, ex.Message, ct);
            }
        }
        finally { _gate.Release(); }
    }

    private async Task<DeviceResult> FailAsync(QueuedJob job, string error, CancellationToken ct)
    {
        // Only the saved copy gets the increment; the log line adds 1 to the same old value.
        // Example: a job failing for the third time is saved with Attempts 3 and logged as attempt
        // 3.
        await SaveJobAsync(job with { Attempts = job.Attempts + 1, LastError = error }, ct);
        Log($"ERROR «{job.Document.Title}» intento {job.Attempts + 1}: {error}");
        RefreshPending();
        Changed?.Invoke();
        return new(false, $"No se pudo imprimir: {error}. Quedó en cola y se reintentará.");
    }

    /// <summary>
    /// The N format is 32 hex digits with no hyphens, so each job's file name is its Guid.
    /// </summary>
    private string JobPath(Guid id) => Path.Combine(QueueDir, $"{id:N}.json");

    private async Task SaveJobAsync(QueuedJob job, CancellationToken ct)
    {
        Directory.CreateDirectory(QueueDir);
        // The .tmp file does not match the *.json pattern in RefreshPending, so a half-written job
        // is not listed; the move then replaces any earlier version.
        var tmp = JobPath(job.Id) + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(job, Json), ct);
        File.Move(tmp, JobPath(job.Id), overwrite: true);
    }

    private async Task<QueuedJob?> LoadJobAsync(Guid id, CancellationToken ct)
    {
        try
        {
            // Any read or parse error, a missing file included, returns null.
            return JsonSerializer.Deserialize<QueuedJob>(await File.ReadAllTextAsync(JobPath(id), ct), Json);
        }
        catch (Exception)
        {
            return null; // archivo ilegible: se ignora, no bloquea a los demás
        }
    }

    private void RefreshPending()
    {
        var jobs = new List<PrintJobInfo>();
        // An unreadable file is left out of the list but stays on disk.
        foreach (var file in Directory.EnumerateFiles(QueueDir, "*.json"))
        {
            try
            {
                var job = JsonSerializer.Deserialize<QueuedJob>(File.ReadAllText(file), Json);
                if (job is not null)
                    jobs.Add(new(job.Id, job.Document.Title, job.CreatedUtc, job.Attempts, job.LastError));
            }
            catch (Exception)
            {
            }
        }
        _pending = jobs.OrderBy(j => j.CreatedUtc).ToList();
    }

    private DeviceSettings LoadSettings()
    {
        try
        {
            // A file that deserializes to null falls back to default settings, like a missing
            // file.
            return File.Exists(SettingsFile)
                ? JsonSerializer.Deserialize<DeviceSettings>(File.ReadAllText(SettingsFile), Json) ?? new()
                : new();
        }
        catch (Exception)
        {
            return new(); // configuración dañada → valores por defecto
        }
    }

    private void Log(string message)
    {
        lock (_logLock)
        {
            try
            {
                // Keeps one previous log: above 2 MiB (2,097,152 bytes) devices.log becomes
                // devices.log.1, overwriting the older one; I/O errors while logging are ignored.
                if (File.Exists(LogFile) && new FileInfo(LogFile).Length > 2 * 1024 * 1024)
                    File.Move(LogFile, LogFile + ".1", overwrite: true);
                File.AppendAllText(LogFile,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{Settings.Connection}] {message}{Environment.NewLine}");
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Only the retry timer is stopped; queued jobs remain on disk for the next instance.
    /// </summary>
    public void Dispose() => _retry.Dispose();

    /// <summary>
    /// The shape of each queue file.
    /// </summary>
    private sealed record QueuedJob(Guid Id, PrintDocumentDto Document, DateTime CreatedUtc, int Attempts, string? LastError);
}
