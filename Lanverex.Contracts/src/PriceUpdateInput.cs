/*
 * Immutable input pairing a price with an optional, nullable list identifier.
 */
namespace Lanverex.Contracts;

public sealed record PriceUpdateInput(Guid? ListId, decimal Price);
