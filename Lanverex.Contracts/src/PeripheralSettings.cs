/*
 * Holds peripheral configuration as one record whose init-only properties each carry a default, so
 * any property left unset keeps its default. Changes mean building a new instance, for example
 * with a with-expression. Settings are grouped by device: scale, payment terminal, customer
 * display, label printer and fiscal printer.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Configuración persistida de periféricos (JSON en disco del Terminal).
/// </summary>
public sealed record PeripheralSettings {
    // ---- Báscula ----
    public ScaleConnection Scale { get; init; } = ScaleConnection.None;
    public string ScalePort { get; init; } = "";
    public int ScaleBaudRate { get; init; } = 9600;
    /// <summary>Perfil de una báscula serie conocida ("custom" = el de puerto libre).</summary>
    public string ScaleProfile { get; init; } = "custom";
    /// <summary>
    /// With 8 data bits and 1 stop bit, no parity gives 8N1 framing at the 9600 baud default.
    /// </summary>
    public ScaleParity ScaleParity { get; init; } = ScaleParity.None;
    public int ScaleDataBits { get; init; } = 8;
    public int ScaleStopBits { get; init; } = 1;
    public bool ScaleDtrRts { get; init; } = true;
    public ScaleCommandKind ScaleCommandKind { get; init; } = ScaleCommandKind.Text;
    public string ScaleCommand { get; init; } = "W";
    public ScaleLineEnding ScaleLineEnding { get; init; } = ScaleLineEnding.AutoCrLfCr;
    /// <summary>
    /// The default of 3 matches the three decimals of the SimulatedWeightKg default, 1.250.
    /// </summary>
    public int ScaleDecimals { get; init; } = 3;
    /// <summary>
    /// The default is taken from ScaleProfiles.DefaultTimeoutMs rather than a literal, so it
    /// follows that constant.
    /// </summary>
    public int ScaleTimeoutMs { get; init; } = ScaleProfiles.DefaultTimeoutMs;
    public decimal SimulatedWeightKg { get; init; } = 1.250m;

    // ---- Pago electrónico ----
    public PaymentTerminalMode PaymentTerminal { get; init; } = PaymentTerminalMode.None;

    // ---- Visor de cliente ----
    public CustomerDisplayConnection Display { get; init; } = CustomerDisplayConnection.None;
    public string DisplayPort { get; init; } = "";
    public int DisplayBaudRate { get; init; } = 9600;
    public int DisplayColumns { get; init; } = 20;

    // ---- Impresora de etiquetas ----
    public LabelPrinterConnection LabelPrinter { get; init; } = LabelPrinterConnection.None;
    public LabelLanguage LabelLanguage { get; init; } = LabelLanguage.Zpl;
    public string LabelHost { get; init; } = "";
    public int LabelPort { get; init; } = 9100;
    public string LabelSerialPort { get; init; } = "";
    public string LabelWindowsPrinter { get; init; } = ""; // cola de Windows
    /// <summary>
    /// Label size in millimetres, 50 by 25 by default.
    /// </summary>
    public int LabelWidthMm { get; init; } = 50;
    public int LabelHeightMm { get; init; } = 25;

    // ---- Impresora fiscal ----
    public FiscalPrinterModel FiscalPrinter { get; init; } = FiscalPrinterModel.None;
    public string FiscalPort { get; init; } = "";
    public int FiscalBaudRate { get; init; } = 9600;
    /// <summary>
    /// Starts as an empty dictionary rather than null, so lookups need no null check unless null is
    /// set explicitly.
    /// </summary>
    public IReadOnlyDictionary<string, int> FiscalPaymentCodes { get; init; }
        = new Dictionary<string, int>();
}
