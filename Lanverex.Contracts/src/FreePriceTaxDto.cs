/*
 * Pairs a tax rate identifier with an optional name, null when omitted.
 */
namespace Lanverex.Contracts;

public sealed record FreePriceTaxDto(
    Guid TaxRateId,
    string? Name = null);
