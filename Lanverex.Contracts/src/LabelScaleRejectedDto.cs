/*
 * Immutable record of a product's id, code, name, PLU and reason text.
 */
namespace Lanverex.Contracts;

public sealed record LabelScaleRejectedDto(
    Guid ProductId,
    string Code,
    string Name,
    string Plu,
    string Reason);
