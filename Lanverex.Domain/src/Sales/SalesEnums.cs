namespace Lanverex.Domain.Sales;

/// <summary>How a payment is collected.</summary>
public enum PaymentMethod
{
    Cash = 1,
    Card = 2,
    Transfer = 3,
    GiftCard = 4,
    Voucher = 5,
    CustomerCredit = 6,
    StoreCredit = 7,
    /// <summary>
    /// Declared out of numeric order, so Enum.GetValues lists Other (9) before Points (10); no
    /// member has value 8.
    /// </summary>
    Points = 10,
    Other = 9,
    Advance = 11,
    /// <summary>Cambio en garantía: no entra dinero.</summary>
    Warranty = 12,
    /// <summary>Lo abonado a un plan separe que se aplica a la venta.</summary>
    Layaway = 13,
    /// <summary>Compre ahora y pague después con un tercero que financia.</summary>
    PayLater = 14,
    /// <summary>Dado por nómina: se descuenta del pago del empleado.</summary>
    Payroll = 15,

    // Other names of the same methods.
    Credit = CustomerCredit,
    CustomerBalance = StoreCredit,
    LoyaltyPoints = Points,
    Loyalty = Points,
    Electronic = Transfer,
}

/// <summary>POS customer mode.</summary>
public enum PosCustomerMode
{
    /// <summary>
    /// FinalConsumer is 0, so an unset customer mode reads as FinalConsumer.
    /// </summary>
    FinalConsumer = 0,
    Fixed = 1,
    Ask = 2,
}

/// <summary>Seller mode per product or per category.</summary>
public enum SellerMode
{
    Off = 0,
    Optional = 1,
    Required = 2,
}

public enum FiscalStatus
{
    /// <summary>
    /// Internal is 0, so a sale with no fiscal status set reads as Internal.
    /// </summary>
    Internal = 0,
    Electronic = 1,
}

public enum SaleKind
{
    Sale = 1,
    Return = 2,
}

public enum AccountEntryKind
{
    Charge = 1,
    Payment = 2,
    Refund = 3,
    ChargeReversal = 4,
    PaymentReversal = 5,
}

public enum QuoteKind
{
    Quote = 1,
    Order = 2,
}

public enum QuoteStatus
{
    Open = 1,
    Converted = 2,
    Cancelled = 3,
}

public enum CouponKind
{
    Percent = 1,
    Amount = 2,
}

public enum GiftCardKind
{
    GiftCard = 1,
    Voucher = 2,
}

public enum LayawayStatus
{
    Open = 1,
    Completed = 2,
    Cancelled = 3,
}

/// <summary>Use of an advance / anticipo payment.</summary>
public enum AdvanceUse
{
    CustomerAccount = 1,   // goes to customer CxC
    Sale = 2,              // applies to a POS sale
    SupplierAccount = 3,   // goes toward supplier CxP
}

public enum AdvanceParty
{
    Customer = 1,
    Employee = 2,
    Supplier = 3,
}

public enum ReceiptPurpose
{
    CreditPayment = 1,
    LayawayPayment = 2,
    GiftCardSale = 3,
    CustomerAdvance = 4,
}

public enum ManualDebtSide
{
    Receivable = 1,
    Payable = 2,
}
