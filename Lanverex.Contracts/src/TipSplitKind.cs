/*
 * PerWaiter is 0, so an unset split is PerWaiter.
 */
namespace Lanverex.Contracts;

public enum TipSplitKind
{
    PerWaiter = 0,
    Pool = 1,
}
