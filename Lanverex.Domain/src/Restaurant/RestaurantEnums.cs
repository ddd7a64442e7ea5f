namespace Lanverex.Domain.Restaurant;

public enum TableShape
{
    Square = 1,
    Round = 2,
    Rectangle = 3,
    Bar = 4,
}

public enum OrderItemStatus
{
    Pending = 1,   // in the cart, not yet sent to kitchen
    Held = 2,      // course held until its turn
    Sent = 3,      // in a comanda, queued/cooking
    /// <summary>
    /// Ready is 4 here but 3 in KitchenStep, so convert between the two by name, not by cast.
    /// </summary>
    Ready = 4,     // kitchen finished
    Voided = 5,    // annulled
}

/// <summary>Course pacing for a product/line.</summary>
public enum Course
{
    /// <summary>
    /// None is 0, so a line with no course set reads as None.
    /// </summary>
    None = 0,
    Starter = 1,
    Main = 2,
    Dessert = 3,
}

public enum ModifierKind
{
    /// <summary>Mutually-exclusive choice.</summary>
    Choose = 1,
    /// <summary>Optional add-on.</summary>
    Add = 2,
    /// <summary>Optional removal.</summary>
    Remove = 3,
}

public enum KitchenStep
{
    Received = 1,
    Preparing = 2,
    Ready = 3,
}

public enum KitchenTicketKind
{
    Order = 1,
    Void = 2,
    Reprint = 3,
    PreBill = 4,
}

public enum DiningOrderKind
{
    Table = 1,
    Tab = 2,
    Takeout = 3,
    Delivery = 4,
    Counter = 5,
}

public enum DiningOrderStatus
{
    Open = 1,
    BillRequested = 2,
    Closed = 3,
    Cancelled = 4,
}

public enum ReservationStatus
{
    Pending = 1,
    Seated = 2,
    Cancelled = 3,
    NoShow = 4,
}

public enum DeliveryStatus
{
    Pending = 1,
    Dispatched = 2,
    Delivered = 3,
    Cancelled = 4,
}

public enum HalfPricing
{
    /// <summary>
    /// No member is 0, so an unset pricing field matches neither option.
    /// </summary>
    Highest = 1,
    Average = 2,
}

public enum PriceRuleKind
{
    PercentOff = 1,
    FixedPrice = 2,
    BuyXPayY = 3,
}

public enum PriceRuleScope
{
    AllProducts = 1,
    Category = 2,
    Product = 3,
    Brand = 4,
}
