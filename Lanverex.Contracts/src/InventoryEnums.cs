/*
 * Enums for stock adjustment causes, inventory count states and the kinds of held document.
 */
namespace Lanverex.Contracts;

public enum AdjustmentCause
{
    Shrinkage = 1,
    Damage = 2,
    Expiration = 3,
    InternalConsumption = 4,
    PhysicalCount = 5,
    /// <summary>
    /// Other is 9, leaving 6 to 8 unnamed.
    /// </summary>
    Other = 9
}

public enum CountState
{
    Open = 1,
    Applied = 2,
    Cancelled = 3
}

public enum HeldDocumentKind
{
    Purchase = 1,
    PurchaseOrder = 2,
    Quotation = 3,
    SalesOrder = 4,
    StockIn = 5,
    StockOut = 6,
    Transfer = 7,
    PurchaseReturn = 8,
    SupplierCreditNote = 9
}
