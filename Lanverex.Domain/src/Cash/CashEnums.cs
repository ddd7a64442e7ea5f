namespace Lanverex.Domain.Cash;

/// <summary>What a cash concept is used for.</summary>
public enum CashConceptUse
{
    /// <summary>
    /// General is 0, the default value of the enum.
    /// </summary>
    General = 0,
    EmployeeAdvance = 1,
}

/// <summary>Direction of a cash movement.</summary>
public enum CashMovementType
{
    In = 1,
    Out = 2,
}

/// <summary>State of a cash session.</summary>
public enum CashSessionStatus
{
    Open = 1,
    Closed = 2,
}

/// <summary>Numbering series of the documents.</summary>
public enum SeriesKind
{
    /// <summary>
    /// Numbered 1–24 without gaps. Each kind names its own series, so a new kind takes a new
    /// number.
    /// </summary>
    SaleTicket = 1,
    ReturnTicket = 2,
    PurchaseEntry = 3,
    Adjustment = 4,
    ZReport = 5,
    Quote = 6,
    Order = 7,
    Layaway = 8,
    CashReceipt = 9,
    Transfer = 10,
    PurchaseOrder = 11,
    PhysicalCount = 12,
    SupplierPayment = 13,
    StockIn = 14,
    StockOut = 15,
    PayrollRun = 16,
    PayrollPayment = 17,
    OfflineTicket = 18,
    Production = 19,
    ManualReceivable = 20,
    ManualPayable = 21,
    PurchaseReturn = 22,
    Advance = 23,
    Treasury = 24,

    // Other names of the sale and return tickets, whose series can also run per branch.
    Sale = SaleTicket,
    Credit = ReturnTicket,
}
