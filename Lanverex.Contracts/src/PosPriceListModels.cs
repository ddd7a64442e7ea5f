/*
 * Immutable records carrying a price-list selection request and price-list data for point-of-sale
 * use.
 */
namespace Lanverex.Contracts;

public sealed record SetPriceListRequest(Guid? PriceListId, Guid? AuthorizationId = null);
public sealed record PosPriceListDto(Guid Id, string Name);
/// <summary>
/// Omitted HasOwnPrice defaults to true, and omitted MinQuantity defaults to null.
/// </summary>
public sealed record ListPriceDto(Guid? PriceListId, string Name, decimal Price, bool Current, bool HasOwnPrice = true, decimal? MinQuantity = null);
