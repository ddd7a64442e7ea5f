namespace Lanverex.Contracts;

public enum LabelLanguage
{
    Zpl = 1,
    Epl = 2,
    Tspl = 3,
}

public enum LabelPrinterConnection
{
    None = 0,
    Simulated = 1,
    Network = 2,
    Serial = 3,
    WindowsPrinter = 4,
}

/// <summary>
/// Values 0–4 match LabelPrinterConnection. ServerBridge 5, System 6 and Auto 7 exist only here.
/// Auto prints straight to the device when the till prints by itself and opens the system dialog
/// when the cashier asks.
/// </summary>
public enum PrinterConnection
{
    None = 0,
    Simulated = 1,
    Network = 2,
    Serial = 3,
    WindowsPrinter = 4,
    ServerBridge = 5,
    System = 6,
    Auto = 7,
}

public enum PrintAlign
{
    Left = 0,
    Center = 1,
    Right = 2,
}

public enum PrintLineKind
{
    Text = 1,
    Separator = 2,
    Columns = 3,
    Barcode = 4,
    QrCode = 5,
    Feed = 6,
    Cut = 7,
    Logo = 8,
    Image = 9,
    /// <summary>Opens the cash drawer.</summary>
    Pulse = 10,
    /// <summary>The other copy's name for <see cref="Separator"/>.</summary>
    Rule = Separator,
    /// <summary>The other copy's name for <see cref="Feed"/>.</summary>
    Spacer = Feed,
    /// <summary>The other copy's name for <see cref="Text"/>.</summary>
    Heading = Text,
    /// <summary>The other copy's name for <see cref="Columns"/>.</summary>
    Pair = Columns,
}
