namespace Lanverex.Application.Retail;

/// <summary>
/// How the store treats selling what its records say is not in stock.
/// </summary>
public enum NegativeStockMode
{
	/// <summary>Sell, and record it.</summary>
	AllowAndRecord = 1,
}
