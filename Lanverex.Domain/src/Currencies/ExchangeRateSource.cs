namespace Lanverex.Domain.Currencies;

/// <summary>Where an exchange rate comes from.</summary>
public enum ExchangeRateSource
{
    /// <summary>
    /// Starts at 1, so the default value 0 is none of these.
    /// </summary>
    Manual = 1,
    Bcv = 2,
    Market = 3,
}
