/*
 * Discount kind; None is zero, so a default value means no discount.
 */
namespace Lanverex.Contracts;

public enum DiscountType
{
    None = 0,
    Percent = 1,
    Amount = 2
}
