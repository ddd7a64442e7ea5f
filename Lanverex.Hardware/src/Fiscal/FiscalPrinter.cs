/*
 * Routes fiscal printer calls to a driver built fresh from the current settings on every call. The
 * Simulated model gets a file-backed simulator under the data directory's "devices" folder, and
 * TheFactoryHka gets a serial-linked driver only when a port is set; any other case gets no
 * driver. Printing and the X and Z reports go through RunAsync, and status goes through
 * GetStatusAsync. When there is no driver, each returns a failure result carrying a Spanish
 * message instead of throwing. A single-slot semaphore makes all driver commands run one at a time
 * across callers.
 */
using Lanverex.Contracts;

namespace Lanverex.Hardware.Fiscal;

/// <summary>
/// Ruteo de la impresora fiscal: por la configuración elige el driver (apagada, simulada o HKA) y
/// emite los documentos.
/// </summary>
/// <remarks>
/// Los comandos van en serie con un semáforo para no mezclar dos documentos. El driver se arma en
/// cada llamada a partir de la configuración vigente.
/// </remarks>
public sealed class FiscalPrinter : IFiscalPrinter
{
    private readonly IPeripheralSettingsStore _settings;
    private readonly string _dataDirectory;
    /// <summary>
    /// Shared by all four public operations, with one slot, so a second command waits until the
    /// current one finishes.
    /// </summary>
    private readonly SemaphoreSlim _gate;

    public FiscalPrinter(IPeripheralSettingsStore settings, string dataDirectory)
    {
        _settings = settings;
        _dataDirectory = dataDirectory;
        _gate = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Checks only the model, so an HKA setup with a blank port still reports configured even
    /// though Driver() returns null for it.
    /// </summary>
    public bool IsConfigured => _settings.Current.FiscalPrinter != FiscalPrinterModel.None;
    public FiscalPrinterModel Model => _settings.Current.FiscalPrinter;

    public Task<FiscalPrintResult> PrintAsync(FiscalDocumentDto document, CancellationToken ct = default)
        => RunAsync(d => d.PrintAsync(document, ct), ct);

    public Task<FiscalPrintResult> ReportXAsync(CancellationToken ct = default)
        => RunAsync(d => d.ReportXAsync(ct), ct);

    public Task<FiscalPrintResult> ReportZAsync(CancellationToken ct = default)
        => RunAsync(d => d.ReportZAsync(ct), ct);

    public async Task<FiscalPrinterStatusDto> GetStatusAsync(CancellationToken ct = default)
    {
        // The driver is resolved before waiting on the gate, so the not-configured answer never
        // queues behind a running command.
        var driver = Driver();
        if (driver is null)
            return new FiscalPrinterStatusDto(DeviceState.NotConfigured, Problem(), null, null, null);

        // WaitAsync can throw on cancellation before the try block starts, so Release only runs
        // once the slot was actually taken.
        await _gate.WaitAsync(ct);
        try { return await driver.GetStatusAsync(ct); }
        finally { _gate.Release(); }
    }

    private async Task<FiscalPrintResult> RunAsync(
        Func<IFiscalPrinter, Task<FiscalPrintResult>> action, CancellationToken ct)
    {
        var driver = Driver();
        if (driver is null)
            return new FiscalPrintResult(false, Problem(), null, null, null);

        await _gate.WaitAsync(ct);
        try { return await action(driver); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Called only after Driver() returned null, so any model other than None reaches the
    /// missing-port message.
    /// </summary>
    private string Problem() => _settings.Current.FiscalPrinter == FiscalPrinterModel.None
        ? "No hay impresora fiscal configurada en esta caja."
        : "Indique el puerto de la impresora fiscal.";

    private IFiscalPrinter? Driver()
    {
        var settings = _settings.Current;
        // HKA receives a factory rather than an open link, so the serial link is created only when
        // that driver invokes it, using the port and baud rate captured here.
        return settings.FiscalPrinter switch
        {
            FiscalPrinterModel.Simulated => new SimulatedFiscalPrinter(Path.Combine(_dataDirectory, "devices")),
            FiscalPrinterModel.TheFactoryHka when !string.IsNullOrWhiteSpace(settings.FiscalPort)
                => new HkaFiscalPrinter(() => new SerialFiscalLink(settings.FiscalPort!, settings.FiscalBaudRate)),
            _ => null,
        };
    }
}
