/*
 * Declares the enums used across the API for reports, returns, payments, stock, serials, products,
 * restaurant orders, tables, numbered documents and point-of-sale settings. Every member has an
 * explicit number, so reordering members keeps the integers, but changing a number changes which
 * member an existing integer converts to. Most of these enums start at 1, which leaves 0 without a
 * member: a default-initialized field of those types holds a value no name matches. The enums that
 * start at 0 make their first member the default.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Ok is 0, so a new or unset ProbeState reads as Ok rather than as a failure.
/// </summary>
public enum ProbeState
{
    Ok = 0,
    Warning = 1,
    Failed = 2,
}

/// <summary>
/// SalesGrouping starts at 1, so 0 converts to no named member and Enum.IsDefined returns false for
/// it.
/// </summary>
public enum SalesGrouping
{
    Day = 1,
    Hour = 2,
    Product = 3,
    Category = 4,
    Cashier = 5,
    PaymentMethod = 6,
}

public enum QuoteType
{
    Quote = 1,
    Order = 2,
}

public enum QuoteState
{
    Open = 1,
    Converted = 2,
    Cancelled = 3,
}
public enum ReportSection
{
    Sales = 1,
    Inventory = 2,
    Purchases = 3,
    Receivables = 4,
    Accounting = 5,
    Cash = 6,
}
/// <summary>
/// Each member is a distinct power of two, so filters combine with bitwise OR and are tested with a
/// mask. For example, Period | Branch | Customer is 1 + 4 + 64 = 69, and 69 &amp; Branch is
/// non-zero.
/// </summary>
[Flags]
public enum ReportFilters
{
    /// <summary>
    /// None is 0, and HasFlag(None) is true for any value, so test for "no filters" by comparing
    /// with None.
    /// </summary>
    None = 0,
    Period = 1,
    Cutoff = 2,
    Branch = 4,
    Warehouse = 8,
    Category = 16,
    Brand = 32,
    Customer = 64,
    Supplier = 128,
    User = 256,
    Days = 512,
    Account = 1024,
    Origin = 2048,
    Register = 4096,
    /// <summary>
    /// Seller is 8192, the highest bit here; all fourteen filters together come to 16383.
    /// </summary>
    Seller = 8192,
}

public enum ReportElementKind
{
    Text = 1,
    Field = 2,
    Total = 3,
    Image = 4,
    Line = 5,
    Box = 6,
    Barcode = 7,
    QrCode = 8,
}

public enum ReportBandKind
{
    ReportHeader = 1,
    PageHeader = 2,
    GroupHeader = 3,
    Detail = 4,
    GroupFooter = 5,
    ReportFooter = 6,
    PageFooter = 7,
    ListHeader = 8,
    ListFooter = 9,
}

/// <summary>
/// The numbers jump from 4 to 10: the paper sizes take 1 to 4, while the roll widths and Custom
/// take 10 to 12. The integers 5 to 9 convert to no member.
/// </summary>
public enum ReportPageSize
{
    Letter = 1,
    Legal = 2,
    A4 = 3,
    HalfLetter = 4,
    Roll80 = 10,
    Roll58 = 11,
    Custom = 12,
}

public enum ReportTextAlign
{
    Left = 1,
    Center = 2,
    Right = 3,
}

public enum ReportAggregate
{
    Sum = 1,
    Count = 2,
    Average = 3,
    Min = 4,
    Max = 5,
}

/// <summary>How a totals table renders its elements' contents.</summary>
public enum ReportFormat
{
    /// <summary>Pick based on the column type: numbers right-aligned, money as currency, dates localised.</summary>
    Auto = 0,

    /// <summary>
    /// Auto is 0 and the explicit formats start at 1, so a format left at its default value is
    /// Auto.
    /// </summary>
    Text = 1,
    Money = 2,
    Number = 3,
    Decimal2 = 4,
    Date = 5,
    DateTime = 6,
    Percent = 7,
}

public enum ReportFieldType
{
    Text = 1,
    Number = 2,
    Money = 3,
    Date = 4,
    DateTime = 5,
    Boolean = 6,
    Image = 7,
}
/// <summary>
/// Other is 9, not 5, so 5 to 8 convert to no member.
/// </summary>
public enum ReturnReason
{
    Damaged = 1,
    Expired = 2,
    OrderError = 3,
    Surplus = 4,
    Other = 9,
}

/// <summary>
/// How a return is settled. Account: reverses the debt (cash sale) or leaves credit on the account (credit sale).
/// Cash/Transfer: hands the money back at the point of sale.
/// </summary>
public enum ReturnSettlement
{
    Account = 1,
    Cash = 2,
    Transfer = 3,
}

public enum ReturnKind
{
    Return = 1,
    Annulment = 2,
    CreditNote = 3,
}
public enum AdjustmentStatus
{
    Pending = 1,
    Approved = 2,
    Rejected = 3,
}
// ── Supplier statement ──────────────────────────────────────────────────────

public enum SupplierEntryType
{
    Invoice = 1,
    Payment = 2,
    Return = 3,
    Correction = 4,
    PaymentReversal = 5,
}

/// <summary>
/// Other = 9 is not the highest value, because Points, Advance and Exchange follow at 10 to 12. New methods
/// take 13.
/// </summary>
public enum PayMethod
{
    /// <summary>
    /// The values 8, 13 and 14 belong to no member, so an integer with one of those values matches
    /// no name.
    /// </summary>
    Cash = 1,
    Card = 2,
    Transfer = 3,
    GiftCard = 4,
    Voucher = 5,
    CustomerCredit = 6,
    StoreCredit = 7,
    Other = 9,
    Points = 10,
    Advance = 11,
    /// <summary>Product exchange: what was returned pays the sale (Domain's Warranty); no money comes in.</summary>
    Exchange = 12,
    /// <summary>Given through the payroll: discounted from the employee's pay.</summary>
    Payroll = 15,
}

/// <summary>
/// The kinds run from 1 to 18 with no gaps. Several come in pairs with opposite names, such as
/// TransferOut and TransferIn or ProductionUsed and ProductionMade.
/// </summary>
public enum StockMovementKind
{
    Initial = 1,
    Purchase = 2,
    Sale = 3,
    SaleReturn = 4,
    AdjustmentIn = 5,
    AdjustmentOut = 6,
    TransferOut = 7,
    TransferIn = 8,
    LayawayReserve = 9,
    LayawayRelease = 10,
    PhysicalCount = 11,
    VoucherIn = 12,
    VoucherOut = 13,
    PurchaseReturn = 14,
    PurchaseCorrection = 15,
    Void = 16,
    ProductionUsed = 17,
    ProductionMade = 18,
}

/// <summary>What a serial (IMEI) is doing now. Written only by the business flows: purchase → InStock, sale → Sold, return → InStock, transfer dispatch → InTransit, reception → InStock.</summary>
public enum SerialState
{
    InStock = 1,
    Sold = 2,
    Returned = 3,
    InTransit = 4,
    WrittenOff = 5,
}
// ── Products ──

public enum ProductStatusFilter
{
    /// <summary>
    /// All is its own value, 3, not Active | Inactive; this enum has no Flags attribute.
    /// </summary>
    Active = 1,
    Inactive = 2,
    All = 3,
}

public enum StockFilter
{
    /// <summary>
    /// Any is 0, so a StockFilter left at its default is Any.
    /// </summary>
    Any = 0,
    OutOfStock = 1,
    BelowMin = 2,
    InStock = 3,
}

public enum ProductType
{
    Standard = 1,
    Kit = 2,
    VariantTemplate = 3,
}

/// <summary>
/// SellerModeKind and WaiterModeKind use the same three numbers, so a cast between them through int
/// keeps Off, Optional and Required in step.
/// </summary>
public enum SellerModeKind
{
    Off = 0,
    Optional = 1,
    Required = 2,
}

public enum WaiterModeKind
{
    Off = 0,
    Optional = 1,
    Required = 2,
}

/// <summary>
/// The kinds run from 1 to 40 without gaps.
/// </summary>
public enum MasterKind
{
    Product = 1,
    Category = 2,
    Brand = 3,
    Unit = 4,
    Customer = 5,
    Supplier = 6,
    User = 7,
    ModifierGroup = 8,
    DiningZone = 9,
    DiningTable = 10,
    KitchenStation = 11,
    Reservation = 12,
    PriceRule = 13,
    Coupon = 14,
    Branch = 15,
    Warehouse = 16,
    CashRegister = 17,
    PriceList = 18,
    TaxRate = 19,
    RetentionConcept = 20,
    PaymentMethod = 21,
    NumberingRange = 22,
    LedgerAccount = 23,
    SocialSecurityEntity = 24,
    Employee = 25,
    Integration = 26,
    Terminal = 27,
    Campaign = 28,
    EmployeeRecurringItem = 29,
    Seller = 30,
    CashConcept = 31,
    StockPolicy = 32,
    Waiter = 33,
    DisplayAd = 34,
    Role = 35,
    LabelScale = 36,
    Currency = 37,
    ExchangeRateType = 38,
    ControlNumberRange = 39,
    ReportTemplate = 40,
}
public enum DiscrepancyKind
{
    LowerCost = 1,
    HigherCost = 2,
    Quantity = 3,
    Both = 4,
}

public enum ShortageState
{
    Pending = 1,
    Resolved = 2,
}

public enum TransferNoticeKind
{
    Incoming = 1,
    Rejected = 2,
}

public enum TransferState
{
    InTransit = 1,
    Received = 2,
    Cancelled = 3,
    Rejected = 4,
}

public enum LayawayState
{
    Open = 1,
    Completed = 2,
    Cancelled = 3,
}

public enum LayawayStage
{
    Due = 1,
    Paid = 2,
    Done = 3,
    Cancelled = 4,
}

public enum LayawayRefund
{
    Cash = 1,
    GiftCard = 2,
}
public enum ValuationKind
{
    Average = 1,
    Fifo = 2,
}

// ── Offline ──

public enum OfflineHeldState
{
    Pending = 1,
    Resolved = 2,
    Review = 3,
}
public enum RetentionType
{
    Source = 1,
    Vat = 2,
    Ica = 3,
}
public enum SaleType
{
    Sale = 1,
    Return = 2,
}

/// <summary>
/// The numbers fall into two ranges, 1 to 49 ending at OtherIn and 50 to 99 ending at OtherOut,
/// with gaps inside each range.
/// </summary>
public enum VoucherConcept
{
    Surplus = 1,
    Donation = 2,
    Production = 3,
    LoanReturned = 4,
    OpeningBalance = 5,
    OtherIn = 49,
    Shrinkage = 50,
    Damage = 51,
    Expiration = 52,
    InternalConsumption = 53,
    Sample = 54,
    Loan = 55,
    OtherOut = 99,
}

public enum VoucherDirection
{
    In = 1,
    Out = 2,
}
// ── Purchase orders ──

public enum PurchaseOrderState
{
    Draft = 1,
    Sent = 2,
    PartiallyReceived = 3,
    Received = 4,
    Cancelled = 5,
}
// ── Restaurant ──

public enum OrderKind
{
    Table = 1,
    Tab = 2,
    Takeout = 3,
    Delivery = 4,
    Counter = 5,
}

public enum OrderState
{
    Open = 1,
    BillRequested = 2,
    Closed = 3,
    Cancelled = 4,
}

public enum ItemState
{
    Pending = 1,
    Held = 2,
    Sent = 3,
    Ready = 4,
    Voided = 5,
}

public enum ModifierKindDto
{
    Choose = 1,
    Add = 2,
    Remove = 3,
}

public enum TableStatus
{
    Free = 1,
    Occupied = 2,
    BillRequested = 3,
    Dirty = 4,
    Reserved = 5,
}

public enum TableShapeKind
{
    Square = 1,
    Round = 2,
    Rectangle = 3,
    Bar = 4,
}

/// <summary>
/// The numbers start at 2 and skip 5 and 16 to 18, so 1 and those integers name no document here.
/// </summary>
public enum NumberedDocument
{
    ReturnTicket = 2,
    PurchaseEntry = 3,
    Adjustment = 4,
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
    Production = 19,
    ManualReceivable = 20,
    ManualPayable = 21,
    PurchaseReturn = 22,
    Advance = 23,
    Treasury = 24,
}
public enum BillingLockoutMode
{
    Incorrect = 1,
    Progressive = 2,
    Fixed = 3,
}

public enum PosCustomerKind
{
    /// <summary>
    /// FinalConsumer is 0, so it is the default kind.
    /// </summary>
    FinalConsumer = 0,
    Fixed = 1,
    Ask = 2,
}

public enum TicketPrintMode
{
    /// <summary>
    /// Direct is 0, so it is the default print mode.
    /// </summary>
    Direct = 0,
    Ask = 1,
    None = 2,
}
