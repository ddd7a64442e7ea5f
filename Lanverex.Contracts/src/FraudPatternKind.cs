/*
 * Kinds of suspicious-activity pattern, numbered consecutively from 1 to 11.
 */
namespace Lanverex.Contracts;

public enum FraudPatternKind
{
    Returns = 1,
    Discounts = 2,
    DrawerNoSale = 3,
    LinesRemoved = 4,
    PriceChanges = 5,
    VoidedItems = 6,
    Courtesies = 7,
    DraftsCancelled = 8,
    QuantityReduced = 9,
    AfterPreBill = 10,
    SameAuthorizer = 11
}
