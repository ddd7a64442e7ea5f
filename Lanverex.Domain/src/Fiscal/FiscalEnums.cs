namespace Lanverex.Domain.Fiscal;

/// <summary>State of a digital document.</summary>
public enum DigitalDocumentStatus
{
    Pending = 1,
    Issued = 2,
    Rejected = 3,
}

/// <summary>Digital printer provider.</summary>
public enum DigitalPrinterProvider
{
    /// <summary>
    /// Simulator is 1 here, as it is in FiscalProvider.
    /// </summary>
    Simulator = 1,
    TheFactoryHka = 2,
}

/// <summary>Who sends the electronic invoice e-mail.</summary>
public enum EInvoiceEmailSender
{
    Provider = 1,
    Lanverex = 2,
}

/// <summary>Kind of electronic document.</summary>
public enum ElectronicDocumentKind
{
    Invoice = 1,
    /// <summary>
    /// Numbers are explicit and have gaps, so keep each as written.
    /// </summary>
    PosEquivalent = 20,
    CreditNote = 91,
    PosAdjustmentNote = 94,
}

/// <summary>State of an electronic document.</summary>
public enum ElectronicStatus
{
    Pending = 1,
    Sent = 2,
    Accepted = 3,
    Rejected = 4,
}

/// <summary>Fiscal channel of a sale.</summary>
public enum FiscalChannel
{
    /// <summary>
    /// None is 0, the enum's default value.
    /// </summary>
    None = 0,
    FiscalPrinter = 1,
    DigitalPrinter = 2,
    FreeForm = 3,
}

/// <summary>Kind of fiscal device document.</summary>
public enum FiscalDeviceDocumentKind
{
    Invoice = 1,
    CreditNote = 2,
}

/// <summary>Fiscal environment.</summary>
public enum FiscalEnvironment
{
    /// <summary>
    /// Declared out of numeric order: Production is 1 and Test is 2. The default 0 is neither.
    /// </summary>
    Test = 2,
    Production = 1,
}

/// <summary>Electronic invoicing provider.</summary>
public enum FiscalProvider
{
    Simulator = 1,
    Taxxa = 2,
    TaxxaDemo = 3,
}

/// <summary>Kind of withholding voucher.</summary>
public enum WithholdingVoucherKind
{
    Vat = 1,
    IncomeTax = 2,
}
