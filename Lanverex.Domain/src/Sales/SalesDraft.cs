namespace Lanverex.Domain.Sales;

public enum DraftStatus
{
    Active = 1,      // being edited
    Held = 2,        // explicitly parked
}

public enum DiscountKind
{
    /// <summary>
    /// None is 0, so an unset discount kind means no discount.
    /// </summary>
    None = 0,
    Percent = 1,
    Amount = 2,
}

public enum OfflineHeldStatus
{
    Pending = 1,     // awaiting resolution
    Resolved = 2,    // resolved
    Review = 3,      // moved to review
}
