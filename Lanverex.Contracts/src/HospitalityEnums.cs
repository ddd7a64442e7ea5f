/*
 * Enums for delivery state and the two HalfPricingKind options, Highest and Average.
 */
namespace Lanverex.Contracts;

public enum DeliveryState
{
    Pending = 1,
    Dispatched = 2,
    Delivered = 3,
    Cancelled = 4
}

public enum HalfPricingKind
{
    Highest = 1,
    Average = 2
}
