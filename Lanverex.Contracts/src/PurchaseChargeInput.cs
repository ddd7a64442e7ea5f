/*
 * Charge input where an omitted TaxPercent means zero and AddToCost means true.
 */
namespace Lanverex.Contracts;

public sealed record PurchaseChargeInput(string Description, decimal Amount, decimal TaxPercent = 0m, bool AddToCost = true);
