namespace Lanverex.Contracts;

/// <summary>
/// Values equal the document type codes in the summaries (01, 20, 91, 94), so casting the enum
/// yields the code.
/// </summary>
public enum EDocKind
{
    /// <summary>01 — factura.</summary>
    Invoice = 1,
    /// <summary>20 — factura equivalente por venta POS.</summary>
    PosEquivalent = 20,
    /// <summary>91 — nota de crédito.</summary>
    CreditNote = 91,
    /// <summary>94 — nota de ajuste sobre una venta POS ya emitida.</summary>
    PosAdjustmentNote = 94,
}

public enum EDocStatus
{
    Pending = 1,
    Sent = 2,
    Accepted = 3,
    Rejected = 4
}

public enum EEmailSender
{
    Provider = 1,
    Lanverex = 2
}

public enum EEnvironment
{
    Production = 1,
    Test = 2
}

public enum EProvider
{
    Simulator = 1,
    Taxxa = 2,
    TaxxaDemo = 3
}
