using System.Text.Json.Serialization;

namespace Lanverex.Contracts;

/// <summary>
/// Configuración de un dispositivo de la caja (impresora o cajón). No lleva la clave del
/// bridge.
/// </summary>
public sealed record DeviceSettings
{
    public PrinterConnection Connection { get; init; }

    /// <summary>Para red: dirección de la impresora.</summary>
    public string? Host { get; init; }

    public int Port { get; init; } = 9100;

    /// <summary>Para cable serie/USB: "COM3".</summary>
    public string? SerialPort { get; init; }

    public int BaudRate { get; init; } = 9600;

    /// <summary>
    /// Nombre de la impresora en Windows: entrega el trabajo al spooler.
    /// </summary>
    public string? WindowsPrinterName { get; init; }

    /// <summary>58 o 80 mm; de 58 para abajo es impresora de 32 columnas y el resto de 48.</summary>
    public int PaperWidthMm { get; init; } = 80;

    /// <summary>Codepage de la impresora (16 = CP1252).</summary>
    public int CodePage { get; init; } = 16;

    public bool CashDrawer { get; init; } = true;

    /// <summary>
    /// Cuándo se imprime el ticket de venta. Si no se indicó, se deduce del campo anterior
    /// <see cref="AutoPrintTicket"/>: false da None y cualquier otro valor da Direct.
    /// </summary>
    public TicketPrintMode TicketPrint
    {
        // An explicit TicketPrint always wins. Otherwise only an explicit AutoPrintTicket of false
        // gives None; true or a missing flag both give Direct, so old JSON without the flag prints
        // directly.
        get => _ticketPrint ?? (_legacyAutoPrint == false ? TicketPrintMode.None : TicketPrintMode.Direct);
        init => _ticketPrint = value;
    }
    /// <summary>
    /// Nullable so that "not set" can be told apart from every enum value, which is what lets the
    /// fallback to the legacy flag apply.
    /// </summary>
    private readonly TicketPrintMode? _ticketPrint;

    /// <summary>
    /// Contrato Bool anterior del campo `auto_print_ticket`. Solo hay que LEERLO: traducido
    /// a <see cref="TicketPrintMode"/> al leer <see cref="TicketPrint"/>, y no se escribe
    /// nunca (`null` = fuera del JSON).
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? AutoPrintTicket { get => null; init => _legacyAutoPrint = value; }
    /// <summary>
    /// Filled only through the init accessor. The public getter always returns null, so the legacy
    /// flag is read on input but never written back out.
    /// </summary>
    private readonly bool? _legacyAutoPrint;

    public string? TerminalRegisterId { get; init; }

    public string? BridgeTarget { get; init; }

    /// <summary>Columnas por línea según el ancho del papel.</summary>
    public int CharsPerLine => PaperWidthMm <= 58 ? 32 : 48;
}

/// <summary>
/// Estado actual del servicio local y trabajos pendientes.
/// </summary>
public sealed record DeviceStatusDto(DeviceState State, string Message, int PendingJobs);

/// <summary>Resultado de imprimir o abrir el cajón. <see cref="Preview"/> es texto del ticket para pantalla.</summary>
public sealed record DeviceResult(bool Success, string Message, string? Preview = null);

/// <summary>Puertos y impresoras que la estación puede ver; la UI no tipea rutas.</summary>
public sealed record DeviceDiscoveryDto(
    IReadOnlyList<string> SerialPorts,
    IReadOnlyList<string> WindowsPrinters,
    bool SupportsSerial,
    bool SupportsWindowsPrinters);

public sealed record PrintJobInfo(Guid Id, string Title, DateTime CreatedUtc, int Attempts, string? LastError);
