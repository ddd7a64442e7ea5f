/*
 * Sends raw label data to the label printer chosen in the shared peripheral settings store. Both
 * PrintRawAsync overloads go through SendAsync. SendAsync reads the current settings on every
 * call, maps the label connection onto a DeviceSettings object and asks TransportFactory for a
 * transport, with simulated output going under the data directory's devices/labels folder. Nothing
 * is queued or retried: a failure is reported once, in the returned result.
 */
using Lanverex.Contracts;

namespace Lanverex.Hardware;

/// <summary>Impresora de etiquetas: conexión y lenguaje propios.</summary>
public sealed class LabelPrinter : ILabelPrinter
{
    private readonly IPeripheralSettingsStore _settings;
    private readonly string _dataDirectory;

    public LabelPrinter(IPeripheralSettingsStore settings, string dataDirectory)
    {
        _settings = settings;
        _dataDirectory = dataDirectory;
    }

    /// <summary>
    /// Read from the store on each access, so a settings change applies without recreating the
    /// printer.
    /// </summary>
    public bool IsConfigured => _settings.Current.LabelPrinter != LabelPrinterConnection.None;

    public LabelLanguage Language => _settings.Current.LabelLanguage;

    /// <summary>
    /// Text is sent as UTF-8, and the original string comes back as the result's content; the byte
    /// overload returns no content.
    /// </summary>
    public Task<DeviceResult> PrintRawAsync(string content, CancellationToken ct = default) =>
        SendAsync(System.Text.Encoding.UTF8.GetBytes(content), content, ct);

    public Task<DeviceResult> PrintRawAsync(byte[] data, CancellationToken ct = default) =>
        SendAsync(data, null, ct);

    private async Task<DeviceResult> SendAsync(byte[] bytes, string? content, CancellationToken ct)
    {
        // Current is read once, so the connection mapping and the success message come from the
        // same settings snapshot.
        var current = _settings.Current;
        // Any connection value not listed in the switch, including None, maps to
        // PrinterConnection.None.
        var settings = new DeviceSettings
        {
            Connection = current.LabelPrinter switch
            {
                LabelPrinterConnection.Network => PrinterConnection.Network,
                LabelPrinterConnection.Serial => PrinterConnection.Serial,
                LabelPrinterConnection.WindowsPrinter => PrinterConnection.WindowsPrinter,
                LabelPrinterConnection.Simulated => PrinterConnection.Simulated,
                _ => PrinterConnection.None,
            },
            Host = current.LabelHost,
            Port = current.LabelPort,
            SerialPort = current.LabelSerialPort,
            WindowsPrinterName = current.LabelWindowsPrinter,
        };
        // The third argument is null here, whereas PosDevices passes its bridge accessor at the
        // same position.
        var transport = TransportFactory.Create(settings,
            Path.Combine(_dataDirectory, "devices", "labels"), null);
        if (transport is null)
            return new(false, "La impresora de etiquetas no está configurada.");
        try
        {
            await transport.SendAsync(bytes, ct);
            return new(true, current.LabelPrinter == LabelPrinterConnection.Simulated
                ? "Etiquetas simuladas (archivo en la carpeta de dispositivos)."
                : "Etiquetas enviadas.", content);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is kept out of the filter and reaches the caller; any other exception
            // becomes a failed result with its message.
            return new(false, $"No se pudieron imprimir las etiquetas: {ex.Message}");
        }
    }
}
