namespace Lanverex.Domain.Common;

/// <summary>Where kitchen orders go.</summary>
public enum KitchenOutput
{
    /// <summary>
    /// This is not a Flags enum. Both is its own value 3, even though Printed | Screen also equals
    /// 3.
    /// </summary>
    Printed = 1,
    Screen = 2,
    Both = 3,
}

/// <summary>Kind of operation.</summary>
public enum OperationKind
{
    Sale = 1,
    CustomerPayment = 2,
    LayawayPayment = 3,
    SupplierPayment = 4,
    Purchase = 5,
    Adjustment = 6,
    Treasury = 7,
}

/// <summary>Kind of retention.</summary>
public enum RetentionKind
{
    Source = 1,
    Vat = 2,
    Ica = 3,
}

/// <summary>Documents that can be annulled.</summary>
public enum VoidableDocument
{
    Adjustment = 1,
    Voucher = 2,
    Production = 3,
    SupplierPayment = 4,
    ManualDebt = 5,
    CashReceipt = 6,
}
