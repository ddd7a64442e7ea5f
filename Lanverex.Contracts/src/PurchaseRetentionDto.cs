/*
 * Immutable record of a retention: concept, name, kind, rate, base and amount.
 */
namespace Lanverex.Contracts;

public sealed record PurchaseRetentionDto(Guid ConceptId, string Name, RetentionType Kind, decimal RatePercent, decimal Base, decimal Amount);
