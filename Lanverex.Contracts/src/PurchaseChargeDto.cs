/*
 * Immutable record of a purchase charge, its tax percent, tax amount and cost flag.
 */
namespace Lanverex.Contracts;

public sealed record PurchaseChargeDto(string Description, decimal Amount, decimal TaxPercent, decimal Tax, bool AddToCost);
