namespace Lanverex.Domain.Inventory;

/// <summary>Reason of an inventory adjustment.</summary>
public enum AdjustmentReason
{
    /// <summary>
    /// Other is 9 here, as in CreditNoteConcept and PurchaseReturnReason, leaving the numbers
    /// between the last named reason and 9 free.
    /// </summary>
    Shrinkage = 1,
    Damage = 2,
    Expiration = 3,
    InternalConsumption = 4,
    PhysicalCount = 5,
    Other = 9,
}

/// <summary>Concept of a supplier credit note.</summary>
public enum CreditNoteConcept
{
    EarlyPayment = 1,
    Rebate = 2,
    ConditionalDiscount = 3,
    CommercialDiscount = 4,
    PriceAdjustment = 5,
    Other = 9,
}

/// <summary>Type of stock movement.</summary>
public enum MovementType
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
    /// <summary>
    /// Members run without gaps.
    /// </summary>
    Void = 16,
    ProductionUsed = 17,
    ProductionMade = 18,
}

/// <summary>State of a physical count.</summary>
public enum PhysicalCountStatus
{
    Open = 1,
    Applied = 2,
    Cancelled = 3,
}

/// <summary>State of a purchase order.</summary>
public enum PurchaseOrderStatus
{
    Draft = 1,
    Sent = 2,
    PartiallyReceived = 3,
    Received = 4,
    Cancelled = 5,
}

/// <summary>Kind of purchase return.</summary>
public enum PurchaseReturnKind
{
    Return = 1,
    Annulment = 2,
    CreditNote = 3,
}

/// <summary>Reason of a purchase return.</summary>
public enum PurchaseReturnReason
{
    Damaged = 1,
    Expired = 2,
    OrderError = 3,
    Surplus = 4,
    Other = 9,
}

/// <summary>How a purchase return is settled.</summary>
public enum PurchaseReturnSettlement
{
    Account = 1,
    Cash = 2,
    Transfer = 3,
}

/// <summary>State of a serial number.</summary>
public enum SerialStatus
{
    InStock = 1,
    Sold = 2,
    Returned = 3,
    InTransit = 4,
    WrittenOff = 5,
}

/// <summary>State of a stock shortage.</summary>
public enum StockShortageStatus
{
    Pending = 1,
    Resolved = 2,
}

/// <summary>Kind of supplier account entry.</summary>
public enum SupplierEntryKind
{
    Invoice = 1,
    Payment = 2,
    Return = 3,
    Correction = 4,
    PaymentReversal = 5,
}

/// <summary>State of a transfer.</summary>
public enum TransferStatus
{
    InTransit = 1,
    Received = 2,
    Cancelled = 3,
    Rejected = 4,
}

/// <summary>Inventory valuation method.</summary>
public enum ValuationMethod
{
    /// <summary>
    /// Starts at 1, so 0 is not a member.
    /// </summary>
    Average = 1,
    Fifo = 2,
}

/// <summary>Concept of an inventory voucher.</summary>
public enum VoucherConcept
{
    /// <summary>
    /// Members named for stock coming in sit at 1–49, with OtherIn at 49. Those going out sit at
    /// 50–99, with OtherOut at 99.
    /// </summary>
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

/// <summary>Direction of an inventory voucher.</summary>
public enum VoucherDirection
{
    /// <summary>
    /// Uses the same numbers as CashMovementType: In = 1, Out = 2.
    /// </summary>
    In = 1,
    Out = 2,
}
