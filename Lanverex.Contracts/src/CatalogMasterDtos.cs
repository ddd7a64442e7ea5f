/*
 * Read records for brands and units carry an id and a product count; save requests carry only the
 * editable fields.
 */
namespace Lanverex.Contracts;

public sealed record ProductBrandDto(Guid Id, string Name, bool IsActive, int ProductCount);

public sealed record SaveProductBrandRequest(string Name, bool IsActive = true);

public sealed record UnitDto(Guid Id, string Code, string Name, bool AllowsFraction, int SortOrder, bool IsActive, int ProductCount);

/// <summary>
/// SortOrder defaults to 100 when omitted.
/// </summary>
public sealed record SaveUnitRequest(string Code, string Name, bool AllowsFraction, int SortOrder = 100, bool IsActive = true);
