/*
 * Source of an exchange rate: Manual, Bcv or Market, numbered from 1.
 */
namespace Lanverex.Contracts;

public enum ExchangeRateSourceKind
{
    Manual = 1,
    Bcv = 2,
    Market = 3
}
